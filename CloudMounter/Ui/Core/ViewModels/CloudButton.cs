using System.Windows.Controls;
using System.Windows.Media;

namespace CloudMounter.Ui.Core.ViewModels
{
    /// <summary>
    /// The button that adds a drive of one cloud kind: its image above its name.
    /// </summary>
    public sealed class CloudButton : Button
    {
        private readonly TextBlock text = new TextBlock();
        private readonly Image image = new Image { Width = 48, Height = 48 };

        public CloudButton()
        {
            Content = new StackPanel { Children = { image, text } };
        }

        public string Text { get => text.Text; set => text.Text = value; }
        public ImageSource Image { get => image.Source; set => image.Source = value; }
    }
}

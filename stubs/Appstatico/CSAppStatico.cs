// Stand-in for the Appstatico analytics package, which no registry here serves: an event and its
// parameters are not sent anywhere but kept locally, one JSON line each, in appstatico.log of the
// user's local application data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Appstatico
{
    public sealed class CSAppStatico
    {
        public static CSAppStatico Instance { get; } = new CSAppStatico();

        private readonly object sync = new object();

        public void SendEvent(string name, Dictionary<string, object> parameters)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CloudMounter");
            System.IO.Directory.CreateDirectory(folder);
            var line = JsonSerializer.Serialize(new { time = DateTime.UtcNow, name, parameters });
            lock (sync)
                File.AppendAllText(Path.Combine(folder, "appstatico.log"), line + Environment.NewLine);
        }
    }
}

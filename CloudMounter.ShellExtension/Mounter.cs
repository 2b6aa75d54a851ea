/*
 * Lets the shell extensions query the mounter process about a path. A request goes ahead only if a
 * named mutex exists and the path's drive letter is flagged in a shared-memory array. It then
 * sends a UTF-16 "verb path" string over a per-user named pipe and reads the reply.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using SharedMemory;


namespace CloudMounter.ShellExtension
{
	internal static class Mounter
	{
		static string SID
		{
			get
			{
				try
				{
					return WindowsIdentity.GetCurrent().User?.Value ?? string.Empty;
				}
				catch (Exception ex)
				{
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// The pipe name is built per user from the current user's SID.
		/// </summary>
		static readonly string pipeName = "clm_" + SID;
		const string MUTEX_NAME = @"Local\CloudMounterMutex";
		const string SHARED_ARRAY_NAME = @"Local\CloudMounterDrives";
		const string POSSIBLE_DRIVE_LETTERS = "CDEFGHIJKLMNOPQRSTUVWXYZ";

		public static int Request(string verb, string path)
		{
			if (!IsRunning())
			{
				return 0;
			}

			// Only the first character is checked, so paths are expected to start with a drive
			// letter.
			if (!IsDriveExists(char.ToUpper(path[0])))
			{
				return 0;
			}

			var request = verb + " " + path;

			using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
			{
				pipe.Connect(5000);
				byte[] buffer = Encoding.Unicode.GetBytes(request);
				pipe.Write(buffer, 0, buffer.Length);

				// The first reply byte is the result, and ReadByte gives -1 if the pipe closes
				// without a reply.
				return pipe.ReadByte();
			}
		}

		public static string RequestMessage(string verb, string path)
		{
			if (!IsRunning())
			{
				return string.Empty;
			}

			if (!IsDriveExists(char.ToUpper(path[0])))
			{
				return string.Empty;
			}

			var request = verb + " " + path;

			using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
			{
				pipe.Connect(5000);

				byte[] buffer = Encoding.Unicode.GetBytes(request);
				pipe.Write(buffer, 0, buffer.Length);

				buffer = new byte[256];
				// This is a single read of at most 256 bytes, which is 128 UTF-16 characters.
				var count = pipe.Read(buffer, 0, buffer.Length);
				
				return Encoding.Unicode.GetString(buffer, 0, count);
			}
		}

		public static bool IsRunning()
		{
			Mutex mutex = null;
			try
			{
				// Only the mutex's existence is tested, and the opened handle is disposed at once.
				return Mutex.TryOpenExisting(MUTEX_NAME, out mutex) && mutex != null;
			}
			finally
			{
				mutex?.Dispose();
			}
		}

		public static bool IsDriveExists(char letter)
		{
			// The index is the letter's offset from C, so 'E' gives 2, while A, B and non-letters
			// give -1 and return false.
			int index = POSSIBLE_DRIVE_LETTERS.IndexOf(letter);

			if (index < 0)
			{
				return false;
			}

			using (var sharedMemory = new SharedArray<bool>(SHARED_ARRAY_NAME))
			{
				return sharedMemory[index];
			}
		}


    }

}

// The start: stand-in for the SBA service manager's process. It points ProgramData and SystemRoot at folders
// under the temp folder when they are unset, then reads one command a line from standard input.
namespace Intel.SBA.ServiceManager
{
	using System;
	using System.IO;

	static class Program
	{
		static void Main()
		{
			SetDefault("ProgramData", "ProgramData");
			SetDefault("SystemRoot", "Windows");
			using (var host = new ServiceHost(Console.Out))
			{
				Console.WriteLine("PC Health Center host; data in " + Environment.GetEnvironmentVariable("ProgramData") + ". " + ServiceHost.Usage);
				string line;
				while ((line = Console.ReadLine()) != null)
				{
					host.Execute(line);
				}
			}
		}

		private static void SetDefault(string name, string folder)
		{
			if (Environment.GetEnvironmentVariable(name) == null)
			{
				Environment.SetEnvironmentVariable(name, Path.Combine(Path.GetTempPath(), "PCHealth", folder));
			}
		}
	}
}

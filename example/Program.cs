using System;

namespace CalbeMex.Example
{
	public static class Program
	{
		// Arguments: the CAD executable, its parameters, a command line, the path to save the
		// drawing as.
		[STAThread]
		public static void Main(string[] args)
		{
			string acadExePath = args[0];
			string acadParameters = args[1];
			string tCommand = args[2];
			string tFileFullPath = args[3];
			AppManager appManager = new AppManager();
			appManager.TestThing();
			appManager.GetAcad(ref acadExePath, ref acadParameters);
			if (!appManager.NewFile())
			{
				Console.WriteLine("No new drawing: the CAD program could not be reached.");
				return;
			}
			appManager.Command(ref tCommand);
			appManager.SaveFileAs(ref tFileFullPath);
			appManager.CloseFile();
			appManager.CloseAcad();
		}
	}
}

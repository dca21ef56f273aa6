/*
 * Drives a running AutoCAD or BricsCAD instance through late-bound COM automation. GetAcad has to
 * run first: it closes the documents of any application it held before, kills running processes
 * whose name matches the executable, starts the executable, then polls until the COM application
 * object can be fetched into tACAD. NewFile or OpenFile then store the active document in tDoc,
 * which SaveFile, SaveFileAs and CloseFile act on. Most methods retry a failing call, mostly with
 * a pause between tries, and swallow each error through ProjectData until their try limit is
 * reached.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CalbeMex
{
	public class AppManager
	{
		private readonly object ACAD2019PATH;
		private readonly object ACAD2020PATH;
		/// <summary>
		/// Late-bound application object; null until GetAcad attaches one, and set back to null
		/// before GetAcad relaunches.
		/// </summary>
		private object tACAD;
		/// <summary>
		/// Document set by NewFile or OpenFile; it stays pointing at the last one after CloseFile.
		/// </summary>
		private object tDoc;

		public AppManager()
		{
			ACAD2019PATH = "AutoCAD 2019\\acad.exe";
			ACAD2020PATH = "AutoCAD 2020\\acad.exe";
			tACAD = null;
			tDoc = null;
		}

		public void TestThing()
		{
			Interaction.MsgBox("Hello World!", MsgBoxStyle.OkOnly, null);
		}

		/// <summary>
		/// Both ref arguments go to Process.Start and are never reassigned. The executable's file
		/// name picks the ProgID: "C:\...\acad.exe" gives "acad", upper-cased "ACAD", so
		/// Autocad.Application is used; any other name selects BricscadApp.AcadApplication.
		/// </summary>
		public void GetAcad(ref string AcadExePath, ref string AcadParameters)
		{
			if (tACAD != null)
			{
				try
				{
					// Every open document is closed with false, so unsaved changes are discarded
					// before the old application's processes are killed.
					IEnumerator enumerator = ((System.Collections.IEnumerable)NewLateBinding.LateGet(tACAD, null, "Documents", new object[] { }, null, null, null)).GetEnumerator();
					try
					{
						while (enumerator.MoveNext())
						{
							object document = RuntimeHelpers.GetObjectValue(enumerator.Current);
							NewLateBinding.LateCall(document, null, "Close", new object[] { false }, null, null, null, true);
						}
					}
					finally
					{
						(enumerator as IDisposable)?.Dispose();
					}
				}
				catch (Exception ex)
				{
					// Any failure while closing ends the close loop early, but tACAD is still
					// cleared below.
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}

				tACAD = null;
			}
			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(AcadExePath);
			Process[] processes = Process.GetProcesses();
			for (int i = 0; i < processes.Length; i = checked(i + 1))
			{
				Process process = processes[i];
				// The upper-cased file name is used as a Like pattern, so every running process
				// whose name matches it is killed, including ones the caller did not start, and
				// '*', '?' or '#' in the name act as wildcards. A process that ends during the
				// scan is passed over.
				try
				{
					if (LikeOperator.LikeString(process.ProcessName.ToUpper(), fileNameWithoutExtension.ToUpper(), CompareMethod.Binary))
					{
						process.Kill();
					}
				}
				catch (InvalidOperationException ex)
				{
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}
				process.Dispose();
			}
			// Only the process handle is disposed; the started application keeps running and is
			// reached later by ProgID, not through this handle.
			Process.Start(AcadExePath, AcadParameters)?.Dispose();
			int tries = 0;
			// Each pass sleeps one second, then tries to fetch the running application and make it
			// visible. A failed pass bumps tries, and the loop stops once tries reaches 121, about
			// two minutes of sleeps, returning with no error; tACAD may then be null or an object
			// that never became visible.
			while (true)
			{
				Thread.Sleep(1000);
				try
				{
					if (Operators.CompareString(fileNameWithoutExtension.ToUpper(), "ACAD", false) == 0)
					{
						tACAD = RuntimeHelpers.GetObjectValue(Interaction.GetObject(null, "Autocad.Application"));
					}
					else
					{
						tACAD = RuntimeHelpers.GetObjectValue(Interaction.GetObject(null, "BricscadApp.AcadApplication"));
					}

					NewLateBinding.LateSet(tACAD, null, "Visible", new object[]
					{
						true
					}, null, null);
					// Extra two-second pause after the application first answers, before the
					// caller's next call.
					Thread.Sleep(2000);
					break;
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}
				checked
				{
					tries++;
				}
				if (tries > 120)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Always returns null; tACAD keeps its reference after Quit.
		/// </summary>
		public object CloseAcad()
		{
			NewLateBinding.LateCall(tACAD, null, "Quit", new object[] { }, null, null, null, true);
			return default;
		}

		/// <summary>
		/// A PID with no running process, or one that cannot be killed, is silently ignored; tPID
		/// is not changed.
		/// </summary>
		public void CloseProcess(ref int tPID)
		{
			try
			{
				Process process = Process.GetProcessById(tPID);
				process.Kill();
				process.Dispose();
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
		}

		public bool NewFile()
		{
			bool result;
			// Twenty tries, two seconds apart: 20 failures end with triesLeft at 0 and a false
			// result after about forty seconds of sleeps.
			int triesLeft = 20;
			result = false;
			while (!result && triesLeft > 0)
			{
				try
				{
					NewLateBinding.LateCall(NewLateBinding.LateGet(tACAD, null, "Documents", new object[] { }, null, null, null), null, "add", new object[] { }, null, null, null, true);
					// Polls ActiveDocument with no pause and no try limit, so this spins until the
					// new document can be read.
					while (true)
					{
						try
						{
							tDoc = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(tACAD, null, "ActiveDocument", new object[] { }, null, null, null));
							break;
						}
						catch (Exception ex)
						{
							ProjectData.SetProjectError(ex);
							ProjectData.ClearProjectError();
						}
					}
					result = true;
					break;
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					result = false;
					ProjectData.ClearProjectError();
				}

				checked
				{
					triesLeft--;
				}
				Thread.Sleep(2000);
			}
			return result;
		}

		/// <summary>
		/// Same retry scheme and return value as NewFile; the inner ActiveDocument loop is likewise
		/// unbounded.
		/// </summary>
		public bool OpenFile(ref string tFilePath)
		{
			bool result;
			int triesLeft = 20;
			result = false;
			while (!result && triesLeft > 0)
			{
				try
				{
					object documents = NewLateBinding.LateGet(tACAD, null, "Documents", new object[] { }, null, null, null);
					string memberName = "Open";
					object[] arguments = new object[]
					{
						tFilePath
					};
					// copyBack marks the argument as by-reference; when LateCall leaves the flag
					// true, the value it may have changed is written back into tFilePath.
					bool[] copyBack = new bool[]
					{
						true
					};
					NewLateBinding.LateCall(documents, null, memberName, arguments, null, null, copyBack, true);
					if (copyBack[0])
					{
						tFilePath = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(arguments[0]), typeof(string));
					}
					while (true)
					{
						try
						{
							tDoc = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(tACAD, null, "ActiveDocument", new object[] { }, null, null, null));
							break;
						}
						catch (Exception ex)
						{
							ProjectData.SetProjectError(ex);
							ProjectData.ClearProjectError();
						}
					}
					result = true;
					break;
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					result = false;
					ProjectData.ClearProjectError();
				}

				checked
				{
					triesLeft--;
				}
				Thread.Sleep(2000);
			}
			return result;
		}

		public void SaveFile()
		{
			// Up to 20 tries two seconds apart, as in NewFile; when every try fails the last
			// error is thrown to the caller.
			int triesLeft = 20;
			while (true)
			{
				try
				{
					NewLateBinding.LateCall(tDoc, null, "Save", new object[] { }, null, null, null, true);
					break;
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					checked
					{
						triesLeft--;
					}
					if (triesLeft == 0)
					{
						throw;
					}
					ProjectData.ClearProjectError();
				}
				Thread.Sleep(2000);
			}
		}

		public void SaveFileAs(ref string tFileFullPath)
		{
			bool saved = false;
			// At most five SaveAs tries with no pause between them; when all fail the last error
			// is thrown to the caller.
			int attempt = 1;
			while (!saved && attempt <= 5)
			{
				try
				{
					string memberName = "SaveAs";
					object[] arguments = new object[]
					{
						tFileFullPath
					};
					bool[] copyBack = new bool[]
					{
						true
					};
					NewLateBinding.LateCall(tDoc, null, memberName, arguments, null, null, copyBack, true);
					if (copyBack[0])
					{
						tFileFullPath = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(arguments[0]), typeof(string));
					}
					saved = true;
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					checked
					{
						attempt++;
					}
					// attempt starts at 1, so the fifth failure raises it to 6 and rethrows;
					// earlier failures try again at once.
					if (attempt > 5)
					{
						throw;
					}
					ProjectData.ClearProjectError();
				}
			}
		}

		public void CloseFile()
		{
			// Same retry as SaveFile. tDoc still points to the closed document afterwards.
			int triesLeft = 20;
			while (true)
			{
				try
				{
					NewLateBinding.LateCall(tDoc, null, "Close", new object[] { }, null, null, null, true);
					break;
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					checked
					{
						triesLeft--;
					}
					if (triesLeft == 0)
					{
						throw;
					}
					ProjectData.ClearProjectError();
				}
				Thread.Sleep(2000);
			}
		}

		public void Command(ref string tCommand)
		{
			// Looks up ActiveDocument on every try, so the command goes to whichever drawing is
			// active at that moment, not necessarily tDoc; same retry as SaveFile.
			int triesLeft = 20;
			while (true)
			{
				try
				{
					object activeDocument = NewLateBinding.LateGet(tACAD, null, "ActiveDocument", new object[] { }, null, null, null);
					string memberName = "SendCommand";
					object[] arguments = new object[]
					{
						tCommand
					};
					bool[] copyBack = new bool[]
					{
						true
					};
					NewLateBinding.LateCall(activeDocument, null, memberName, arguments, null, null, copyBack, true);
					if (copyBack[0])
					{
						tCommand = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(arguments[0]), typeof(string));
					}
					break;
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					checked
					{
						triesLeft--;
					}
					if (triesLeft == 0)
					{
						throw;
					}
					ProjectData.ClearProjectError();
				}
				Thread.Sleep(2000);
			}
		}
	}
}

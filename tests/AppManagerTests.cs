/*
 * Exercises AppManager against the live system rather than mocks: a message box found through the
 * open forms, killing processes by id, drawing jobs run in parallel with nothing attached, and a
 * copy of sleep named acad launched as the CAD executable. Results are read from thread joins,
 * process state and the /proc command line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CalbeMex.Tests
{
	public class AppManagerTests
	{
		[Fact]
		public void TestThingShowsOkBoxAndReturnsOnceClosed()
		{
			Thread thread = new Thread(() => new AppManager().TestThing());
			thread.Start();
			Form box = null;
			// Polls up to 100 times at 100 ms, so the box has about ten seconds to appear.
			for (int i = 0; i < 100 && box == null; i++)
			{
				Thread.Sleep(100);
				box = Application.OpenForms.Cast<Form>().FirstOrDefault();
			}
			Assert.NotNull(box);
			// The box belongs to the other thread, so its controls are read through Invoke.
			string[] buttons = (string[])box.Invoke(new Func<string[]>(() => box.Controls.OfType<Button>().Select(b => b.Text).ToArray()));
			Assert.Equal(new[] { "OK" }, buttons);
			// Join failing after 500 ms shows TestThing blocks while the box stays open.
			Assert.False(thread.Join(500));
			box.Invoke(new Action(box.Close));
			Assert.True(thread.Join(10000));
		}

		[Fact]
		public void CloseProcessKillsByIdAndSwallowsEndedId()
		{
			Process process = Process.Start("sleep", "60");
			int pid = process.Id;
			AppManager manager = new AppManager();
			manager.CloseProcess(ref pid);
			Assert.True(process.WaitForExit(10000));
			// The second call on the ended id must return without throwing.
			manager.CloseProcess(ref pid);
		}

		[Fact]
		public async Task DrawingJobsThrowWhenNoDrawingAnswers()
		{
			// GetAcad never attached, so every try fails: each job must end and report it.
			AppManager manager = new AppManager();
			string path = Path.Combine(Path.GetTempPath(), "drawing.dwg");
			string command = "_LINE 0,0 10,10  ";
			Task[] jobs =
			{
				Task.Run(() => manager.SaveFile()),
				Task.Run(() => manager.SaveFileAs(ref path)),
				Task.Run(() => manager.CloseFile()),
				Task.Run(() => manager.Command(ref command))
			};
			Task all = Task.WhenAll(jobs);
			// The two-minute delay bounds the wait: if any job hangs, the delay wins and
			// Assert.Same fails.
			Assert.Same(all, await Task.WhenAny(all, Task.Delay(120000)));
			Assert.All(jobs, job => Assert.True(job.IsFaulted));
		}

		[Fact]
		public void GetAcadKillsOldProcessAndStartsExecutableWithParameters()
		{
			// The CAD executable's stand-in: a copy of sleep named acad. No COM server answers
			// here, so the attach loop runs out after about two minutes.
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			string exePath = Path.Combine(folder, "acad");
			File.Copy("/bin/sleep", exePath);
			Process old = Process.Start(exePath, "600");
			string parameters = "300";
			try
			{
				new AppManager().GetAcad(ref exePath, ref parameters);
				Assert.True(old.WaitForExit(10000));
				// Single checks exactly one acad process runs, the new one, since the old was
				// killed.
				Process started = Process.GetProcessesByName("acad").Single();
				// /proc cmdline ends each argument with a NUL byte, giving path, NUL, 300, NUL.
				Assert.Equal(exePath + "\0300\0", File.ReadAllText("/proc/" + started.Id + "/cmdline"));
			}
			finally
			{
				// The name acad belongs to this test's stand-in alone.
				foreach (Process process in Process.GetProcessesByName("acad"))
				{
					process.Kill();
				}
				Directory.Delete(folder, true);
			}
		}
	}
}

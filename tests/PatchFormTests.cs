/*
 * Tests drive the patcher's Main through a WinForms timer that feeds scripted steps to the newest
 * open window and records each message box as "title: text". Each test builds a throwaway folder
 * holding a copy of either the test assembly or the program assembly named Morrowind.exe, then
 * checks the shown messages and the folder's bytes. Program.patches is static and shared, so a
 * test that sets it changes what later runs of Main patch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MorrowindPatch.Tests
{
	public class PatchFormTests
	{
		/// <summary>
		/// File copied as Morrowind.exe where the patcher is expected to accept the version;
		/// version10 below is the file it rejects.
		/// </summary>
		static string version16 = typeof(PatchFormTests).Assembly.Location;
		static string version10 = typeof(Program).Assembly.Location;

		static PatchFormTests()
		{
			// keep the machine's registry out of the tests
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
		}

		static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		}

		// a game folder holding a copy of exe as Morrowind.exe
		static string Game(string exe)
		{
			string dir = NewFolder();
			File.Copy(exe, Path.Combine(dir, "Morrowind.exe"));
			return dir;
		}

		static T Field<T>(Form form, string name)
		{
			// Reads a private designer field by name; a misspelled name makes GetField return null
			// and the call throw.
			return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		// runs Main; each tick notes and closes a message box or posts the next step to the newest
		// window (a step run inside the tick would stop the timer while its dialog is open), and
		// the window still open after the last step is noted and closed
		static List<string> Run(params Action<Form>[] steps)
		{
			List<string> shown = new List<string>();
			Queue<Action<Form>> todo = new Queue<Action<Form>>(steps);
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				// The timer can tick before Main has shown its first window; such ticks do
				// nothing.
				if (Application.OpenForms.Count == 0)
				{
					return;
				}
				Form top = Application.OpenForms[Application.OpenForms.Count - 1];
				// Only message boxes carry this field, which is how they are told apart from the
				// main form and folder dialogs.
				FieldInfo text = top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if (text != null)
				{
					shown.Add(top.Text + ": " + text.GetValue(top));
					top.Close();
				}
				else if (todo.Count > 0)
				{
					// BeginInvoke queues the step to run after this tick returns, so the timer
					// keeps firing while the step's modal dialog is open.
					top.BeginInvoke(todo.Dequeue(), top);
				}
				else
				{
					shown.Add("window left open");
					top.Close();
				}
			};
			timer.Start();
			// Blocks in Main's message loop until the last window closes; the timer's ticks run on
			// this thread meanwhile.
			typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			timer.Dispose();
			return shown;
		}

		static Action<Form> Ok(string path)
		{
			return form =>
			{
				Field<TextBox>(form, "tbPath").Text = path;
				Field<Button>(form, "bOK").PerformClick();
			};
		}

		[Fact]
		public void StartLoadsPatchesAndInstalledPath()
		{
			string dir = NewFolder();
			string box = null;
			// Main reads this value into tbPath; the empty patch list checks that Main refills it
			// with two entries.
			Registry.LocalMachine.CreateSubKey(@"Software\Bethesda softworks\morrowind").SetValue("Installed Path", dir);
			Program.patches = new ArrayList();
			Run(form => box = Field<TextBox>(form, "tbPath").Text);
			Assert.Equal(dir, box);
			Assert.Equal(2, Program.patches.Count);

			// no key: the box is empty
			Registry.LocalMachine.DeleteSubKeyTree(@"Software\Bethesda softworks");
			Run(form => box = Field<TextBox>(form, "tbPath").Text);
			Assert.Equal("", box);
		}

		[Fact]
		public void BrowsePutsChosenFolderInBox()
		{
			string dir = NewFolder();
			string chosen = null;
			string afterCancel = null;
			Run(form =>
			{
				// The browser opens on this path, so accepting it returns dir unchanged.
				Field<FolderBrowserDialog>(form, "folderBrowserDialog").SelectedPath = dir;
				Field<Button>(form, "bBrowse").PerformClick();
			}, dialog => dialog.AcceptButton.PerformClick(), form =>
			{
				chosen = Field<TextBox>(form, "tbPath").Text;
				Field<TextBox>(form, "tbPath").Text = "typed";
				// Cancelling the second browse must leave the typed text in place.
				Field<Button>(form, "bBrowse").PerformClick();
			}, dialog => dialog.CancelButton.PerformClick(), form => afterCancel = Field<TextBox>(form, "tbPath").Text);
			Assert.Equal(dir, chosen);
			Assert.Equal("typed", afterCancel);
		}

		[Fact]
		public void CancelClosesWindowAndLeavesFolder()
		{
			string dir = Game(version16);
			List<string> shown = Run(form =>
			{
				Field<TextBox>(form, "tbPath").Text = dir;
				Field<Button>(form, "bCancel").PerformClick();
			});
			Assert.Empty(shown);
			// Only the exe is present, so Cancel made no backup file.
			Assert.Equal(new[] { Path.Combine(dir, "Morrowind.exe") }, Directory.GetFiles(dir));
			Assert.Equal(File.ReadAllBytes(version16), File.ReadAllBytes(Path.Combine(dir, "Morrowind.exe")));
		}

		[Fact]
		public void OkBacksUpAndWritesEachPatchInOrder()
		{
			string dir = Game(version16);
			byte[] original = File.ReadAllBytes(version16);
			List<string> shown = Run(form =>
			{
				// overlaps the second value of the second patch
				Patch p = new Patch();
				// The expected bytes below start at StartPos - 8, so 0x6E writes eight bytes at
				// 0x66 through 0x6D.
				p.StartPos = 0x6E;
				p.Code = new Int64[] { 0x0102030405060708 };
				Program.patches.Add(p);
				Ok(dir)(form);
			});
			byte[] expected = (byte[])original.Clone();
			foreach (Patch p in Program.patches)
			{
				for (int i = 0; i < p.Code.Length; i++)
				{
					// Applying the patches in list order means the later added patch wins where it
					// overlaps, matching a patcher that writes each patch in turn; values are
					// written in BitConverter's machine byte order.
					BitConverter.GetBytes(p.Code[i]).CopyTo(expected, p.StartPos - 8 + 8 * i);
				}
			}
			Assert.Equal(3, Program.patches.Count);
			Assert.Equal(new[] { "Done: Patch sucessfully applied" }, shown);
			Assert.Equal(original, File.ReadAllBytes(Path.Combine(dir, "Morrowind.exe.upb")));
			Assert.Equal(expected, File.ReadAllBytes(Path.Combine(dir, "Morrowind.exe")));
		}

		[Fact]
		public void OkStopsOnBadFolderMissingExeOrWrongVersion()
		{
			string old = Game(version10);
			// Each failed OK leaves the form open, so the next step reaches the same form; the
			// first message box has an empty title.
			List<string> shown = Run(Ok(""), Ok(NewFolder()), Ok(old));
			Assert.Equal(new[] { ": Illegal directory selected", "Error: Morrowind is not installed in that directory",
				"Error: This patch requires morrowind 1.6", "window left open" }, shown);
			Assert.Equal(new[] { Path.Combine(old, "Morrowind.exe") }, Directory.GetFiles(old));
			Assert.Equal(File.ReadAllBytes(version10), File.ReadAllBytes(Path.Combine(old, "Morrowind.exe")));
		}

		[Fact]
		public void OkNeverOverwritesBackup()
		{
			string dir = Game(version16);
			string exe = Path.Combine(dir, "Morrowind.exe");
			File.WriteAllText(exe + ".upb", "old");
			Assert.Equal(new[] { "Error: Could not create backup file; file already exists", "window left open" }, Run(Ok(dir)));
			Assert.Equal("old", File.ReadAllText(exe + ".upb"));

			// a failed write leaves its backup, which stops the next run
			File.Delete(exe + ".upb");
			Patch bad = new Patch();
			bad.Code = new Int64[] { 1 };
			Assert.Equal(new[] { "Error: Error applying patch", "Error: Could not create backup file; file already exists", "window left open" },
				Run(form => Program.patches = new ArrayList { bad }, Ok(dir), Ok(dir)));
			Assert.Equal(File.ReadAllBytes(version16), File.ReadAllBytes(exe + ".upb"));
			// the failed write leaves its writer open until it is collected
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.Equal(File.ReadAllBytes(version16), File.ReadAllBytes(exe));
		}
	}
}

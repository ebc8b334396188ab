/*
 * Drives the tray program end to end and checks its capture rules. Each job test starts Form1 on
 * its own STA thread, reaches its private fields and menu items by reflection, acts on the UI
 * thread through Invoke, and ends by clicking Exit. Results are read back from the frame file
 * named in USBSUBMONITOR_SCREEN and from the shared memory file in the temp folder. The last tests
 * build a Work directly with Ready and call its timer handler through Tick. Parallel runs are off
 * because every test shares these files, that variable and Module1's static fields.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CaptureWork;
using ReadWriteWork;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USBSubmonitor.Tests
{
	/// <summary>
	/// The jobs through Form1 as the program runs it, under an X display, with the stand-ins from
	/// stubs/; then the rules of the capture and the setting dialog.
	/// </summary>
	public unsafe class JobTests
	{
		/// <summary>
		/// Each frame the program sends is written to this path, which FrameArrives deletes and
		/// then waits to see again.
		/// </summary>
		static readonly string Frame = Path.Combine(Path.GetTempPath(), "USBSubmonitor.test.jpg");
		/// <summary>
		/// Mirrored writes a mark into this file and reads it back to tell whether the program is
		/// still writing it.
		/// </summary>
		static readonly string Memory = Path.Combine(Path.GetTempPath(), "USBSubmonitor.dat");
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		/// <summary>
		/// Runs before any test, so every Form1 and Work sees the frame path from the start.
		/// </summary>
		static JobTests()
		{
			Environment.SetEnvironmentVariable("USBSUBMONITOR_SCREEN", Frame);
		}

		/// <summary>
		/// When type is given and o is null, a static field of that type is read, as with dilgSet,
		/// busyWait and testCnt.
		/// </summary>
		static T Get<T>(object o, string name, Type type = null)
		{
			return (T)(type ?? o.GetType()).GetField(name, Any).GetValue(o);
		}
		static void Set(object o, string name, object value, Type type = null)
		{
			(type ?? o.GetType()).GetField(name, Any).SetValue(o, value);
		}
		/// <summary>
		/// Polls up to 100 times, 50 ms apart, for about 5 seconds, then checks once more, so the
		/// result reflects the state after the last sleep.
		/// </summary>
		static bool Until(Func<bool> done)
		{
			for(int i = 0; i < 100 && !done(); i++)
			{
				Thread.Sleep(50);
			}
			return done();
		}

		/// <summary>Runs Form1 on its own UI thread, as Main does, and waits for its Load.</summary>
		static Form1 Start()
		{
			Form1 form = null;
			var loaded = new ManualResetEventSlim();
			// The form is built and run on this thread because its controls belong to the thread
			// that creates them; form is assigned before Load can fire, so it is set once loaded
			// is signalled.
			var ui = new Thread(() => { form = new Form1(); form.Load += (s, e) => loaded.Set(); Application.Run(form); });
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			Assert.True(loaded.Wait(10000));
			return form;
		}
		/// <summary>Runs a job on a started Form1, then exits it through its menu.</summary>
		static void Run(Action<Form1> job)
		{
			var form = Start();
			try
			{
				job(form);
			}
			finally
			{
				Click(form, "exitToolStripMenuItem");
			}
		}
		static void Click(Form1 form, string item, bool wait = true)
		{
			Action click = () => Get<ToolStripMenuItem>(form, item).PerformClick();
			// BeginInvoke returns without waiting for the click handler, so the test can go on
			// while a handler that opens a dialog is still running.
			if(wait) form.Invoke(click); else form.BeginInvoke(click);
		}
		static T Dialog<T>(Form1 form) where T : Form
		{
			T dlg = null;
			// Application.OpenForms is read on the UI thread through Invoke; the lookup repeats
			// until a form of type T is open or Until gives up.
			Assert.True(Until(() => (dlg = (T)form.Invoke((Func<T>)(() => Application.OpenForms.OfType<T>().FirstOrDefault()))) != null));
			return dlg;
		}
		static bool FrameArrives()
		{
			// Deleting first means only a frame written after this call counts.
			File.Delete(Frame);
			return Until(() => File.Exists(Frame));
		}
		/// <summary>Marks the memory file and tells whether the mirror overwrites the mark.</summary>
		static bool Mirrored()
		{
			// FileShare.ReadWrite lets this stream open and write the file while other handles
			// also have it open.
			using(var f = new FileStream(Memory, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
			{
				var mark = Enumerable.Repeat((byte)0xab, 64).ToArray();
				f.Write(mark, 0, 64);
				f.Flush();
				// The half second gives the program time to overwrite the 64 marked bytes; any
				// byte that is no longer 0xab shows it did.
				Thread.Sleep(500);
				f.Position = 0;
				f.Read(mark, 0, 64);
				return mark.Any(b => b != 0xab);
			}
		}

		[Fact]
		public void StartPutsTheIconInTheTrayAndRunsTheCapture()
		{
			Run(form =>
			{
				Assert.True(Get<NotifyIcon>(form, "SystemTray").Visible);
				Assert.Equal(1, Module1.Started);
				Assert.True(Mirrored());
				// The timer is created after Load, so its Enabled state is polled rather than read
				// once.
				Assert.True(Until(() => Get<Work>(form, "work").timer?.Enabled == true));
			});
		}

		[Fact]
		public void CaptureSendsJpegFramesOfTheScreen()
		{
			Run(form =>
			{
				Assert.True(FrameArrives());
				using(var image = Image.FromStream(new MemoryStream(File.ReadAllBytes(Frame))))
				{
					Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
					Assert.Equal(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size, image.Size);
				}
			});
		}

		[Fact]
		public void StopEndsTheFramesAndStartSendsThemAgain()
		{
			Run(form =>
			{
				var thread = Get<Thread>(form, "thread");
				Click(form, "startToolStripMenuItem");
				// A second Start while capturing keeps the same thread object, so no second
				// capture thread is started.
				Assert.Same(thread, Get<Thread>(form, "thread"));

				Click(form, "stopToolStripMenuItem");
				Assert.True(thread.Join(5000));
				Assert.Equal(0, Module1.Started);
				File.Delete(Frame);
				// No frame may appear in the half second after Stop.
				Thread.Sleep(500);
				Assert.False(File.Exists(Frame));

				Click(form, "startToolStripMenuItem");
				Assert.True(FrameArrives());
			});
		}

		[Fact]
		public void ExitStopsCaptureDetachesTheMirrorAndLeavesTheTray()
		{
			var form = Start();
			var thread = Get<Thread>(form, "thread");
			Click(form, "exitToolStripMenuItem");
			// Exit is clicked through Invoke and so has finished before these checks run.
			Assert.False(thread.IsAlive);
			Assert.False(Get<NotifyIcon>(form, "SystemTray").Visible);
			Assert.True(form.IsDisposed);
			Assert.False(Mirrored());
		}

		[Fact]
		public void WithNoDeviceTheProgramStaysInTheTray()
		{
			// No frame can be written to this path, so the capture ends on its own.
			Environment.SetEnvironmentVariable("USBSUBMONITOR_SCREEN", "/nonexistent/screen.jpg");
			Run(form =>
			{
				bool ended = Until(() => Module1.Started == 0);
				// The variable is restored before the asserts, so a failure does not leave it
				// pointing at the bad path for later tests.
				Environment.SetEnvironmentVariable("USBSUBMONITOR_SCREEN", Frame);
				Assert.True(ended);
				Assert.True(Get<NotifyIcon>(form, "SystemTray").Visible);
			});
		}

		[Fact]
		public void SettingOkAppliesToTheRunningCaptureAndCancelKeeps()
		{
			Run(form =>
			{
				var work = Get<Work>(form, "work");
				Assert.True(FrameArrives());
				// Size of a frame at the default High quality, used below to show that a lower
				// quality gives smaller frames.
				long high = new FileInfo(Frame).Length;

				Click(form, "settingToolStripMenuItem", false);
				var dlg = Dialog<frmSetting>(form);
				dlg.Invoke((Action)(() =>
				{
					Assert.Equal("24", Get<ComboBox>(dlg, "cmbRate").Text);
					Assert.Equal("High", Get<ComboBox>(dlg, "cmbJpegQuality").Text);
					Get<ComboBox>(dlg, "cmbRate").SelectedIndex = 2;
					Get<ComboBox>(dlg, "cmbJpegQuality").SelectedIndex = 1;
					Get<Button>(dlg, "btnOK").PerformClick();
				}));
				// dilgSet drops back to 0 once the dialog has closed.
				Assert.True(Until(() => Get<int>(null, "dilgSet", typeof(Form1)) == 0));
				// Rate index 2 gives 15 frames with an interval of 61 and quality index 1 gives
				// 50, with both auto flags cleared.
				Assert.Equal(new[] { 15, 0, 50, 0, 51200, 3 }, new[] { work.rate, work.rateAuto, work.jpegQuality, work.jpegQualityAuto, work.chkJpegSize, work.jpegQualityLevel });
				Assert.Equal(61, work.timer.Interval);
				// The first frame may already have been encoded with the old settings, so only the
				// second is measured.
				Assert.True(FrameArrives() && FrameArrives());
				Assert.True(new FileInfo(Frame).Length < high);

				Click(form, "settingToolStripMenuItem", false);
				dlg = Dialog<frmSetting>(form);
				dlg.Invoke((Action)(() =>
				{
					Get<ComboBox>(dlg, "cmbRate").SelectedIndex = 0;
					Get<ComboBox>(dlg, "cmbJpegQuality").SelectedIndex = 3;
					Get<Button>(dlg, "btnCancel").PerformClick();
				}));
				Assert.True(Until(() => Get<int>(null, "dilgSet", typeof(Form1)) == 0));
				// Cancel leaves every value from the OK above unchanged.
				Assert.Equal(new[] { 15, 0, 50, 51200, 3 }, new[] { work.rate, work.rateAuto, work.jpegQuality, work.chkJpegSize, work.jpegQualityLevel });
			});
		}

		[Fact]
		public void VersionOpensTheAboutWindowAndAKeyClosesIt()
		{
			Run(form =>
			{
				Click(form, "versionToolStripMenuItem", false);
				var dlg = Dialog<frmVersion>(form);
				// OnKeyDown is protected, so it is called by reflection to send Space to the
				// window.
				dlg.Invoke((Action)(() => typeof(Control).GetMethod("OnKeyDown", Any).Invoke(dlg, new object[] { new KeyEventArgs(Keys.Space) })));
				Assert.True(Until(() => Get<int>(null, "dilgVer", typeof(Form1)) == 0));
				Assert.True(dlg.IsDisposed);
			});
		}

		[Theory]
		[InlineData(0, "Auto", "Auto", "Auto", 3)]
		[InlineData(1, "50", "Low", "50", 3)]
		[InlineData(2, "Middle", "Middle", "65", 2)]
		[InlineData(3, "80", "High", "80", 1)]
		public void SettingDialogTurnsLabelsIntoValues(int index, string given, string label, string value, int level)
		{
			// The arguments are rate, quality and test frames. In the Middle row, index 2 is
			// selected, the label is Middle, and after OK the value becomes 65 with level 2.
			using(var dlg = new frmSetting("20", given, "24"))
			{
				dlg.Show();
				Assert.Equal("20", Get<ComboBox>(dlg, "cmbRate").Text);
				Assert.Equal(index, Get<ComboBox>(dlg, "cmbJpegQuality").SelectedIndex);
				Assert.Equal(label, dlg.getJpegQuality());
				Get<ComboBox>(dlg, "cmbRate").SelectedIndex = 0;
				Get<ComboBox>(dlg, "cmbJpegQuality").SelectedIndex = index;
				Get<Button>(dlg, "btnOK").PerformClick();
				Assert.Equal(new[] { "Auto", value, "24" }, new[] { dlg.getRate(), dlg.getJpegQuality(), dlg.getTestFrames() });
				Assert.Equal(level, dlg.jpegQualityLevel);
			}
		}

		/// <summary>A Work with the device open and the counters cleared, as DoCapture leaves it.</summary>
		static Work Ready(int auto)
		{
			var work = new Work { rateAuto = auto, jpegQualityAuto = auto, rate = 20, jpegQuality = 65, frames = 3 };
			// DoStart has to run before Open is called through usbDrvctl.
			work.DoStart();
			work.timer = new System.Timers.Timer();
			Set(work, "workRW", new WorkRW { Buffer = (byte*)Marshal.AllocHGlobal(4000), hHandle = work.usbDrvctl->Open() });
			// testCnt and busyWait are static, so they are cleared here or one test's counts would
			// carry over to the next.
			Set(null, "testCnt", 0, typeof(Work));
			Set(null, "busyWait", 0, typeof(Work));
			return work;
		}
		static void Tick(Work work, uint bytes)
		{
			Get<WorkRW>(work, "workRW").ByteToDo = bytes;
			// The handler is called directly, with no sender or arguments, so each call is one
			// tick and no timer is running.
			work.WriteTm(null, null);
		}

		[Theory]
		[InlineData(1, 15, 61)]
		[InlineData(0, 20, 100)]
		public void BusyTickStepsAutoRateDown(int auto, int rate, int interval)
		{
			var work = Ready(auto);
			var mutex = Get<Mutex>(work, "mutex");
			var taken = new ManualResetEventSlim();
			var release = new ManualResetEventSlim();
			// This thread holds Work's mutex while the tick runs, so the tick finds the encoder
			// busy.
			var encoder = new Thread(() => { mutex.WaitOne(); taken.Set(); release.Wait(); mutex.ReleaseMutex(); });
			encoder.Start();
			taken.Wait();
			Tick(work, 100);
			release.Set();
			encoder.Join();
			Assert.Equal(rate, work.rate);
			Assert.Equal(interval, work.timer.Interval);
			// A busy tick leaves ByteToDo as it was.
			Assert.Equal(100u, Get<WorkRW>(work, "workRW").ByteToDo);
		}

		[Theory]
		[InlineData(1, 50)]
		[InlineData(0, 65)]
		public void OversizedFrameWaitsAndStepsAutoQualityDown(int auto, int quality)
		{
			var work = Ready(auto);
			work.chkJpegSize = 1000;
			File.Delete(Frame);
			// 3500 bytes is over the limit of 1000 set above, so the frame is still written but
			// busyWait becomes 3 and, with auto on, quality steps from 65 to 50.
			Tick(work, 3500);
			Assert.Equal(3500, new FileInfo(Frame).Length);
			Assert.Equal(3, Get<int>(null, "busyWait", typeof(Work)));
			Assert.Equal(quality, work.jpegQuality);
			Tick(work, 100);
			// The next tick only counts busyWait down to 2 and writes nothing, so the file keeps
			// the 3500-byte frame.
			Assert.Equal(2, Get<int>(null, "busyWait", typeof(Work)));
			Assert.Equal(3500, new FileInfo(Frame).Length);
		}

		[Theory]
		[InlineData(1, 24, 80)]
		[InlineData(0, 20, 65)]
		public void GoodFramesInARowStepAutoRateAndQualityUp(int auto, int rate, int quality)
		{
			var work = Ready(auto);
			Tick(work, 100);
			Tick(work, 100);
			Assert.Equal(new[] { 20, 65 }, new[] { work.rate, work.jpegQuality });
			// After the third good frame in a row, with auto on, the rate steps from 20 to 24 and
			// quality from 65 to 80; with auto off both stay where they were.
			Tick(work, 100);
			Assert.Equal(new[] { rate, quality }, new[] { work.rate, work.jpegQuality });
		}
	}
}

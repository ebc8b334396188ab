/*
 * Encodes the pixels in a memory-mapped temp file as JPEG and sends each frame to a USB device at
 * an adjustable rate. Two threads share the work: DoCapture encodes into a WorkRW buffer whenever
 * evt is set, and the timer handler WriteTm sends that buffer and then sets evt, so encoding and
 * sending take turns. The mutex guards the buffer and its byte count between them, and WriteTm
 * treats a held mutex as the device falling behind. MirrorDriver, InitMemoryFile and DoStart must
 * run before DoCapture, because they supply the frame size, the source pixels and the device.
 */
namespace CaptureWork
{
    using Microsoft.VisualC;
	using System;
	using System.Drawing.Imaging;
	using System.Threading;
	using ReadWriteWork;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    public class Work
    {
		/// <summary>
		/// Target frames per second. It should be one of the values rateIntervalSet handles,
		/// because any other value leaves the timer interval as it was.
		/// </summary>
		public int rate;
        /// <summary>
        /// 1 lets WriteTm move rate along rateSteps; any other value keeps the rate fixed.
        /// </summary>
        public int rateAuto;
        /// <summary>
        /// Quality passed to ExIjlWrite for each frame; when jpegQualityAuto is 1, WriteTm moves it
        /// along qualitySteps.
        /// </summary>
        public int jpegQuality;
		public int jpegQualityAuto;
        /// <summary>
        /// Passed to ExIjlWrite as its subsampling argument.
        /// </summary>
        public int jpegQualityLevel;
		/// <summary>
		/// Encoded byte count above which a frame counts as oversized. The settings dialog sets it
		/// to quality × 1024, so quality 80 gives 81920.
		/// </summary>
		public int chkJpegSize;
		/// <summary>
		/// Number of good frames in a row that must pass before auto rate and auto quality step up.
		/// </summary>
		public int frames;

        /// <summary>
        /// These counters are static, so every Work instance shares them. testCnt counts good
        /// frames in a row, busyWait counts ticks left to skip after an oversized frame, and
        /// devBusyCnt counts ticks that found the mutex held.
        /// </summary>
        private static int testCnt = 0;
        private static int busyWait = 0;
        private static int devBusyCnt = 0;
        private string strFileMemory;
        /// <summary>
        /// Handles for the temp file, its mapping and the mapped view, in that order of creation.
        /// </summary>
        private unsafe void* hFileMem;
        private unsafe void* hMemShare;
        private unsafe void* pBufMem;
        /// <summary>
        /// Primary display size read by MirrorDriver; DoCapture sizes its output buffer from it and
        /// encodes at this size.
        /// </summary>
        private uint initWidth;
        private uint initHeight;
        /// <summary>
        /// DoCapture holds this while encoding and WriteTm holds it while sending, so a frame is
        /// not sent while it is being encoded.
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// Starts signaled, so DoCapture encodes one frame before the first tick. WriteTm sets it
        /// again after each tick it handles.
        /// </summary>
        private AutoResetEvent evt;
        public Thread writeTh;
        public System.Timers.Timer timer;
        public unsafe USBDrvCtl* usbDrvctl;
        private Thread oThread_r;
        /// <summary>
        /// Set by DoCapture for WriteTm to read, and cleared to null when capture ends.
        /// </summary>
        private WorkRW workRW;
        /// <summary>
        /// Auto rate moves one place along this list. Each value has a matching case in
        /// rateIntervalSet.
        /// </summary>
        private static readonly int[] rateSteps = { 5, 10, 15, 20, 24, 25, 30 };
        private static readonly int[] qualitySteps = { 50, 65, 80 };

        [DllImport("user32.dll", EntryPoint="EnumDisplaySettingsW", CharSet=CharSet.Auto, CallingConvention=CallingConvention.Cdecl, BestFitMapping=true)]
        [MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe bool EnumDisplaySettingsW(char* lpszDeviceName, uint iModeNum, _devicemodeW* lpDevMode);
        [MethodImpl(MethodImplOptions.ForwardRef), DllImport("user32.dll", EntryPoint="EnumDisplayDevicesW", CharSet=CharSet.Auto, CallingConvention=CallingConvention.Cdecl, BestFitMapping=true)]
        private static extern unsafe bool EnumDisplayDevicesW(char* lpDevice, uint iDevNum, _DISPLAY_DEVICEW* lpDisplayDevice, uint dwFlags);
        [DllImport("user32.dll", EntryPoint="ChangeDisplaySettingsExW", CharSet=CharSet.Auto, CallingConvention=CallingConvention.Cdecl, BestFitMapping=true), MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe int ChangeDisplaySettingsExW(char* lpszDeviceName, _devicemodeW* lpDevMode, HWND__* hwnd, uint dwflags, void* lParam);
        [MethodImpl(MethodImplOptions.ForwardRef), DllImport("IntelIJL.dll", EntryPoint="ijlGetLibVersion", CharSet=CharSet.Auto, CallingConvention=CallingConvention.Cdecl, BestFitMapping=true)]
        private static extern IntPtr ijlGetLibVersion();
        [DllImport("IntelIJL.dll", EntryPoint="ExIjlInit", CharSet=CharSet.Auto, CallingConvention=CallingConvention.Cdecl, BestFitMapping=true), MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern int ExIjlInit();
        [DllImport("IntelIJL.dll", EntryPoint="ExIjlFree", CharSet=CharSet.Auto, CallingConvention=CallingConvention.Cdecl, BestFitMapping=true), MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern int ExIjlFree();
        /// <summary>
        /// DoCapture reads a positive return as the byte count written to JpegBuffer and treats any
        /// other return as no frame.
        /// </summary>
        [DllImport("IntelIJL.dll", EntryPoint="ExIjlWrite", CharSet=CharSet.Auto, CallingConvention=CallingConvention.Cdecl, BestFitMapping=true), MethodImpl(MethodImplOptions.ForwardRef)]
        private static extern unsafe int ExIjlWrite(int width, int height, IntPtr buffer, byte* JpegBuffer, int typeio, int subsampling, int jquality);
		/// <summary>
		/// These defaults match Form1's initial setting strings and the size limit that goes with
		/// quality 80.
		/// </summary>
		public Work()
		{
			rate = 24;
			jpegQuality = 80;
			jpegQualityLevel = 1;
			chkJpegSize = 81920;
			frames = 24;
			strFileMemory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "USBSubmonitor.dat");
			mutex = new Mutex();
			evt = new AutoResetEvent(true);
		}
		/// <summary>
		/// Attaches the mirror display with the primary display's size, or detaches it.
		/// </summary>
		public unsafe void MirrorDriver(bool attach)
		{
			// Reads the primary display's current mode. Its size is kept in initWidth and
			// initHeight even when no mirroring device is found.
			_devicemodeW dm = new _devicemodeW();
			dm.dmSize = (ushort)sizeof(_devicemodeW);
			EnumDisplaySettingsW(null, 0xffffffff, &dm);	// ENUM_CURRENT_SETTINGS
			initWidth = dm.dmPelsWidth;
			initHeight = dm.dmPelsHeight;

			_DISPLAY_DEVICEW dd = new _DISPLAY_DEVICEW();
			dd.cb = (uint)sizeof(_DISPLAY_DEVICEW);
			// Walks the display devices until enumeration fails. Only the first device with the
			// mirroring flag is changed.
			for(uint i = 0; EnumDisplayDevicesW(null, i, &dd, 0); i++)
			{
				if((dd.StateFlags & 8) != 0)	// DISPLAY_DEVICE_MIRRORING_DRIVER
				{
					dm.dmFields = 0x1c0020;	// DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_POSITION
					dm.dmBitsPerPel = 32;
					dm.dmPositionX = 0;
					dm.dmPositionY = 0;
					// A size of 0 × 0 detaches the device; attaching gives it the primary
					// display's size at position 0,0.
					dm.dmPelsWidth = attach ? initWidth : 0;
					dm.dmPelsHeight = attach ? initHeight : 0;
					// The first call only records the new mode for the device. The second call,
					// with no device and no mode, applies the recorded changes.
					ChangeDisplaySettingsExW(dd.DeviceName, &dm, null, 0x10000001, null);	// CDS_UPDATEREGISTRY | CDS_NORESET
					ChangeDisplaySettingsExW(null, null, null, 0, null);
					break;
				}
			}
		}
		/// <summary>
		/// Capture thread: encodes the memory file into the WorkRW each time evt is set, until
		/// CapEnd is cleared. Ends at once with no device or no mapped memory.
		/// </summary>
		public unsafe void DoCapture()
		{
			WorkRW rw = new WorkRW();
			// Without a device control from DoStart there is no handle, so the method only resets
			// its state and returns.
			rw.hHandle = (usbDrvctl == null) ? null : usbDrvctl->Open();
			if(rw.hHandle != null && pBufMem != null)
			{
				ExIjlInit();
				// The output buffer holds width × height × 4 bytes, for example 1920 × 1080 gives
				// 8,294,400 bytes.
				rw.Buffer = (byte*)Module1.@new(initWidth * initHeight * 4);
				workRW = rw;
				// Form1 creates the timer just after starting this thread, so this loop waits for
				// it. A stop request also ends the wait.
				while(timer == null && Module1.CapEnd == 1)
				{
					Thread.Sleep(1);
				}
				if(Module1.CapEnd == 1)
				{
					timer.Start();
				}
				while(Module1.CapEnd == 1)
				{
					// The 100 ms timeout lets the loop notice that CapEnd was cleared even when no
					// tick arrives.
					if(evt.WaitOne(100))
					{
						mutex.WaitOne();
						// IJL_JBUFF_WRITEWHOLEIMAGE
						int size = ExIjlWrite((int)initWidth, (int)initHeight, (IntPtr)pBufMem, rw.Buffer, 9, jpegQualityLevel, jpegQuality);
						// A non-positive result leaves ByteToDo at 0, so WriteTm sends nothing for
						// this frame.
						rw.ByteToDo = (size > 0) ? (uint)size : 0;
						mutex.ReleaseMutex();
					}
				}
				ExIjlFree();
				// Clearing workRW under the mutex stops a later tick from writing the buffer that
				// is freed next.
				mutex.WaitOne();
				workRW = null;
				Module1.delete(rw.Buffer);
				mutex.ReleaseMutex();
			}
			if(rw.hHandle != null)
			{
				usbDrvctl->Close(rw);
			}
			// Resetting Started lets startCapture begin a new capture.
			timer = null;
			Module1.Started = 0;
		}
		/// <summary>
		/// Each timer tick writes the ready frame to the device. Auto rate and Auto quality step
		/// down when the device is busy or a frame is over chkJpegSize, and up after frames good
		/// frames in a row.
		/// </summary>
		public unsafe void WriteTm(object sender, System.Timers.ElapsedEventArgs e)
		{
			// The encoder holds the mutex, so this tick counts as busy. No frame is sent, the
			// good-frame run restarts, and auto rate steps down, for example from 24 to 20 fps.
			if(!mutex.WaitOne(0))
			{
				devBusyCnt++;
				testCnt = 0;
				if(rateAuto == 1)
				{
					rate = Step(rateSteps, rate, -1);
					rateIntervalSet(rate);
				}
				return;
			}
			if(busyWait > 0)
			{
				busyWait--;
			}
			else if(workRW != null && workRW.ByteToDo > 0)
			{
				usbDrvctl->Write(workRW);
				if(workRW.ByteToDo > chkJpegSize)
				{
					// Uses integer division, so 200000 bytes at a limit of 81920 skips 2 ticks.
					// Any oversized frame skips at least one tick.
					busyWait = (int)workRW.ByteToDo / chkJpegSize;
					testCnt = 0;
					if(jpegQualityAuto == 1)
					{
						jpegQuality = Step(qualitySteps, jpegQuality, -1);
					}
				}
				else if(++testCnt >= frames)
				{
					// With frames at 24, the 24th good frame in a row steps auto rate and auto
					// quality up one place and restarts the count.
					testCnt = 0;
					if(rateAuto == 1)
					{
						rate = Step(rateSteps, rate, 1);
						rateIntervalSet(rate);
					}
					if(jpegQualityAuto == 1)
					{
						jpegQuality = Step(qualitySteps, jpegQuality, 1);
					}
				}
				// Clearing the count stops the same frame from being sent again on the next tick.
				workRW.ByteToDo = 0;
			}
			mutex.ReleaseMutex();
			// Wakes DoCapture to encode the next frame, even when this tick sent nothing.
			evt.Set();
		}
		/// <summary>
		/// Moves by the given number of places along steps, clamped at both ends, so 30 stepped up
		/// stays 30. A value not in the list has index -1, so stepping up returns the first entry
		/// and stepping down clamps to it.
		/// </summary>
		private static int Step(int[] steps, int value, int by)
		{
			int i = Array.IndexOf(steps, value) + by;
			return steps[Math.Max(0, Math.Min(steps.Length - 1, i))];
		}
		/// <summary>
		/// Allocates raw memory and then constructs through Module1.constructUSBDrvCtl. If that
		/// throws, the finally frees the memory. On success, usbDrvctl owns the result, which is null
		/// if allocation returned null.
		/// </summary>
		public unsafe void DoStart()
		{
			USBDrvCtl* memory = (USBDrvCtl*) Module1.@new(1);
			bool constructed = false;
			USBDrvCtl* created;
			try
			{
				created = (memory == null) ? null : Module1.constructUSBDrvCtl(memory);
				constructed = true;
			}
			finally
			{
				if(!constructed)
				{
					Module1.delete(memory);
				}
			}
			this.usbDrvctl = created;
		}
		/// <summary>
		/// Sets the timer interval in milliseconds for the given rate. A rate with no case leaves
		/// the interval unchanged, and timer must not be null.
		/// </summary>
		public void rateIntervalSet(int set_rate)
		{
			switch(set_rate)
			{
				case 5:
					timer.Interval = 200;	//5.0000fps
					break;
				case 10:
					timer.Interval = 93;	//10.7526fps
					break;
				case 15:
					timer.Interval = 61;	//16.39344fps
					break;
				case 20:
					timer.Interval = 46;	//21.73913fps
					break;
				case 24:
					timer.Interval = 40; 	//25.0000fps
					break;
				case 25:
					timer.Interval = 39; 	//25.64102fps
					break;
				case 30:
					timer.Interval = 31;	//32.25806fps
					break;
			}
		}

		/// <summary>
		/// Aborts the read thread only when it is in the Running state; a thread in any other state
		/// is left alone.
		/// </summary>
		public void ReadThreadStop()
		{
			if(oThread_r != null && oThread_r.ThreadState == System.Threading.ThreadState.Running) 
			{
				oThread_r.Abort();
			}
		}
		public unsafe void InitMemoryFile() 
		{
			// pBufMem is cleared first, so DoCapture sees null when no view gets mapped. Each
			// later step runs only when the handle before it is non-null.
			this.pBufMem = null;

			System.IntPtr memFileName = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(strFileMemory);
			this.hFileMem = Module1.CreateFileW((char*)memFileName.ToPointer(), 0xc0000000, 3, null, 4, 0x80, null);
			// The unmanaged copy of the name is needed only for the open call, so it is freed at
			// once.
			System.Runtime.InteropServices.Marshal.FreeHGlobal(memFileName);
			if(this.hFileMem == (void*)-1)	// INVALID_HANDLE_VALUE
			{
				this.hFileMem = null;
			}
			
			if(this.hFileMem != null) 
			{
				this.hMemShare = Module1.CreateFileMappingW(this.hFileMem, null, 4, 0, 0x1000000, null);
			}
			if(this.hMemShare != null) 
			{
				this.pBufMem = Module1.MapViewOfFile(this.hMemShare, 4, 0, 0, 0);
			}
		}
		/// <summary>
		/// Releases the view, then the mapping, then the file, in reverse order of creation.
		/// </summary>
		public unsafe void CloseMemoryFile()
		{
			if(pBufMem != null)
			{
				Module1.UnmapViewOfFile(pBufMem);
			}
			if(hMemShare != null)
			{
				Module1.CloseHandle(hMemShare);
			}
			if(hFileMem != null) 
			{
				Module1.CloseHandle(hFileMem);
			}
		}
		//---------------------------------------------------------
		private static ImageCodecInfo GetEncoderInfo(String MimeType)
		{
			int j;
			ImageCodecInfo ici = null;
			ImageCodecInfo[] encoders;
			encoders = ImageCodecInfo.GetImageEncoders();

			for (j = 0; j < encoders.Length; ++j) 
			{
				if (encoders[j].MimeType == MimeType)
					ici = encoders[j];
				if (ici != null)
					break;
			}

			return ici;
		}
	}
}

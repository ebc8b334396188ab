/*
 * Holds one frame's encoded buffer and byte count, plus the device handle used to send it.
 */
namespace ReadWriteWork
{
	using System;

    public class WorkRW
    {
        public uint ByteToDo;
        public unsafe byte* Buffer;
        public unsafe void* hHandle;
        public unsafe void* tempHandle;
        public int pending;
        public int cancel;
	}
}

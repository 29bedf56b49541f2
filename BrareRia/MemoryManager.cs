using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BrareRia
{
    /// <summary>
    /// Memory manager. This class handels all pointers (memoeries) that were allocated by this class.
    /// </summary>
    /// <remarks>when this object is disposed it will automaticaly deallocate all memoeries</remarks>
    internal class MemoryManager : IDisposable
    {

        /// <summary>
        /// Allocated memory data is persistantly stored in unmanaged space (is not collectable).
        /// List of memory pointers is kept so purpose of this class is to keep track of allocated
        /// memories and for easier deallocation when it is not needed anymore.
        /// </summary>
        private List<IntPtr> lToFree = new List<IntPtr>();

        /// <summary>
        /// Tracked buffers that hold a secure string's plaintext; they are zeroed when freed.
        /// </summary>
        private List<IntPtr> lToZero = new List<IntPtr>();

        #region Allocation of memory

        /// <summary>
        /// Allocate memory (buffer) and fill it with string
        /// </summary>
        /// <param name="s">string to be storead in buffer</param>
        /// <param name="Unicode">true unicode is used, false ANSI string is used</param>
        /// <returns>pointer to string data</returns>
        public IntPtr AllocData(string s, bool Unicode = false)
        {
            IntPtr ip;
            if (Unicode)
                ip = Marshal.StringToHGlobalUni(s);
            else
                ip = Marshal.StringToHGlobalAnsi(s);
            lToFree.Add(ip);
            return ip;
        }

        /// <summary>
        /// Allocate memory (buffer) and fill it with secure string (currently supports only ANSI).
        /// </summary>
        /// <param name="s">secure string to be storead in buffer</param>
        /// <returns>pointer to string data</returns>
        public IntPtr AllocData(System.Security.SecureString s)
        {
            // The unencrypted copy of the secure string lives in this tracked buffer until it is
            // freed, and is zeroed then.
            IntPtr ip = Marshal.SecureStringToGlobalAllocAnsi(s);
            lToFree.Add(ip);
            lToZero.Add(ip);
            return ip;
        }

        /// <summary>
        /// Allocate memory (buffer) and fill it with provided block of binary data.
        /// </summary>
        /// <param name="a">array</param>
        /// <param name="start">starting offset in data</param>
        /// <param name="len">number of bytes to handle, -1 means handle all bytes (from start)</param>
        /// <returns>pointer to data buffer</returns>
        public IntPtr AllocData(byte[] a, int start = 0, int len = -1)
        {
            // A negative len means the rest of the array from start, e.g. a 10-byte array with
            // start 4 copies 6 bytes.
            if (len < 0)
                len = a.Length - start;
            IntPtr ip = Marshal.AllocHGlobal(len);
            lToFree.Add(ip);
            // Allocation is tracked before the copy, so if Marshal.Copy throws on a bad start or
            // len the buffer is still freed by Free or Dispose.
            Marshal.Copy(a, start, ip, len);
            return ip;
        }

        /// <summary>
        /// Allocate buffer and store data of object into memory.
        /// </summary>
        /// <param name="o">object to store into memory</param>
        /// <returns>pointer to memory location with data</returns>
        public IntPtr AllocData(object o)
        {
            // The size comes from the object's marshalled layout, not its managed size, so the
            // buffer matches what StructureToPtr writes.
            IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(o));
            lToFree.Add(ip);
            // fDeleteOld is false because the buffer is fresh from AllocHGlobal and holds no
            // earlier structure whose fields could be released.
            Marshal.StructureToPtr(o, ip, false);
            return ip;
        }

        /// <summary>
        /// Allocate memory of requested size.
        /// </summary>
        /// <param name="size">size of requested memory</param>
        /// <param name="fillzero">true .. memory will be filled with 0; false .. no initialization</param>
        /// <returns>pointer to allocated memory</returns>
        public IntPtr Alloc(uint size, bool fillzero = false)
        {
            // A size above int.MaxValue turns negative in this unchecked cast and AllocHGlobal
            // then fails.
            return Alloc((int)size, fillzero);
        }

        /// <summary>
        /// Allocate memory of requested size.
        /// </summary>
        /// <param name="size">size of requested memory</param>
        /// <param name="fillzero">true .. memory will be filled with 0; false .. no initialization</param>
        /// <returns>pointer to allocated memory</returns>
        public IntPtr Alloc(int size, bool fillzero = false)
        {
            IntPtr ip = Marshal.AllocHGlobal(size);
            lToFree.Add(ip);
            if (fillzero)
            {
                // AllocHGlobal gives uninitialised memory, so zeroing is done byte by byte only
                // when asked.
                for (int x = 0; x < size; x++)
                    Marshal.WriteByte(ip, x, 0);
            }
            return ip;
        }

        #endregion


        #region Memory deallocation

        /// <summary>
        /// Free memory at requested pointer.
        /// </summary>
        /// <param name="ip">pointer to memory</param>
        public void Free(IntPtr ip)
        {
            // Only pointers this manager allocated are freed, and each only once; an unknown or
            // already freed pointer is ignored.
            if (lToFree.Contains(ip))
            {
                lToFree.Remove(ip);
                if (lToZero.Remove(ip))
                    Marshal.ZeroFreeGlobalAllocAnsi(ip);
                else
                    Marshal.FreeHGlobal(ip);
            }
        }
        
        /// <summary>
        /// Free all allocated memoeries. When dealocation is done memory manager can't re-use this object
        /// since there is no tracking AT ALL (not even non-existance of any memory allocation).
        /// </summary>
        public void Dispose()
        {
            // After Dispose the list is null, so any further Alloc, AllocData or Free call throws
            // NullReferenceException, and a second Dispose does too.
            foreach (IntPtr ip in lToFree)
            {
                if (lToZero.Contains(ip))
                    Marshal.ZeroFreeGlobalAllocAnsi(ip);
                else
                    Marshal.FreeHGlobal(ip);
            }
            lToFree = null;
        }

        #endregion

        #region Memory reading

        /// <summary>
        /// Copies size bytes out of unmanaged memory; size 0 gives an empty array.
        /// </summary>
        public static byte[] Read(IntPtr memory, int size)
        {
            if (memory == System.IntPtr.Zero)
                throw new System.ArgumentNullException("memory");
            if (size < 0)
                throw new System.ArgumentException("Value has to be positive number", "size");

            byte[] buffer = new byte[size];
            Marshal.Copy(memory, buffer, 0, size);
            return buffer;
        }

        /// <summary>
        /// Builds a new managed instance of structureType from the memory at the pointer.
        /// </summary>
        public static object Read(IntPtr memory, Type structureType)
        {
            if (memory == System.IntPtr.Zero)
                throw new System.ArgumentNullException("memory");
            if (structureType == null)
                throw new System.ArgumentNullException("structureType");

            return Marshal.PtrToStructure(memory, structureType);
        }

        /// <summary>
        /// Fills an existing object, which must be a class with a layout, instead of creating a new
        /// one.
        /// </summary>
        public static void Read(IntPtr memory, object structure)
        {
            if (memory == System.IntPtr.Zero)
                throw new System.ArgumentNullException("memory");
            if (structure == null)
                throw new System.ArgumentNullException("structure");

            Marshal.PtrToStructure(memory, structure);
        }

        #endregion

    }
}

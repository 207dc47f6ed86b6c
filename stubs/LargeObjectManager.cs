// Replacement for the Npgsql 2 names NpgsqlTypes.LargeObjectManager and LargeObject: thin wrappers handing
// on to Npgsql 4.1's NpgsqlLargeObjectManager and its stream (used inside the caller's transaction).
using System;
using Npgsql;

namespace NpgsqlTypes
{
    public class LargeObjectManager
    {
        public const int WRITE = 0x00020000;
        public const int READ = 0x00040000;
        public const int READWRITE = READ | WRITE;

        private readonly NpgsqlLargeObjectManager _manager;

        public LargeObjectManager(NpgsqlConnection conn)
        {
            _manager = new NpgsqlLargeObjectManager(conn);
        }

        /// <summary>Creates an empty large object and returns its oid (the mode is not needed by Npgsql 4.1).</summary>
        public int Create(int mode)
        {
            return unchecked((int)_manager.Create());
        }

        public LargeObject Open(int oid, int mode)
        {
            uint id = unchecked((uint)oid);
            return new LargeObject((mode & WRITE) != 0 ? _manager.OpenReadWrite(id) : _manager.OpenRead(id));
        }

        public void Delete(int oid)
        {
            _manager.Unlink(unchecked((uint)oid));
        }
    }

    public class LargeObject
    {
        private readonly NpgsqlLargeObjectStream _stream;

        internal LargeObject(NpgsqlLargeObjectStream stream)
        {
            _stream = stream;
        }

        public void Write(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
        }

        /// <summary>Reads up to len bytes from the current position.</summary>
        public byte[] Read(int len)
        {
            byte[] buffer = new byte[len];
            int total = 0, n;
            while (total < len && (n = _stream.Read(buffer, total, len - total)) > 0) total += n;
            if (total < len) Array.Resize(ref buffer, total);
            return buffer;
        }

        /// <summary>Size of the whole object in bytes.</summary>
        public int Size()
        {
            return checked((int)_stream.Length);
        }

        public void Close()
        {
            _stream.Close();
        }
    }
}

/*
 * Abstracts a PTP session as three transfer shapes: a bare command, a data read and a data write.
 */
using System;

namespace LicznikMigawki
{
    internal interface IPtp : IDisposable
    {
        uint[] LastParams { get; }
        uint Command(ushort op, params uint[] args);
        uint Read(ushort op, out byte[] data, params uint[] args);
        uint Write(ushort op, byte[] data, params uint[] args);
    }
}

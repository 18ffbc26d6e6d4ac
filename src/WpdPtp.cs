/*
 * Implements the PTP transport over Windows Portable Devices by sending MTP-extension commands
 * through IPortableDevice.SendCommand. Each step builds a value set with the category GUID and a
 * command number. Command sends a single no-data command. Read and Write first open a transfer to
 * get a context string, move data in steps tied to that context, and then end the transfer, whose
 * reply carries the PTP response code and parameters. Resp stores those parameters in LastParams,
 * which Reader reads right after each call, and negative HRESULTs become PtpError.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LicznikMigawki
{
    // Kolektor WPD – jeden transfer PTP opisany za pomocą PROPERTYKEY.
    internal struct PropertyKey
    {
        /// <summary>
        /// The field order, a GUID followed by a 32-bit id, matches the PROPERTYKEY layout that is
        /// passed by ref to the COM interfaces.
        /// </summary>
        public Guid fmtid;
        public uint pid;
        public PropertyKey(Guid g, uint p) { fmtid = g; pid = p; }
    }

    /// <summary>
    /// Reader catches this type separately from other exceptions so it can log a rejected step and
    /// continue.
    /// </summary>
    internal class PtpError : Exception
    {
        public PtpError(string m) : base(m) { }
    }

    internal class Wpd : IPtp, IDisposable
    {
        /// <summary>
        /// CAT is the category for every PTP key built by K; COMMON supplies the keys for category,
        /// command id and the command's HRESULT.
        /// </summary>
        private static readonly Guid CAT    = new Guid("4d545058-1a2e-4106-a357-771e0819fc56"); // MTPX
        private static readonly Guid COMMON = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
        private static readonly Guid CLIENT = new Guid("204d9f0c-2292-4080-9f42-40664e70f859"); // WPD_CLIENT_INFORMATION...

        private static PropertyKey KCATEGORY = new PropertyKey(COMMON, 1001);
        private static PropertyKey KCOMMAND  = new PropertyKey(COMMON, 1002);
        private static PropertyKey KHRESULT  = new PropertyKey(COMMON, 1003);

        private static PropertyKey K(uint pid) { return new PropertyKey(CAT, pid); }
        private static PropertyKey KOPCODE    = K(1001);
        private static PropertyKey KPARAMS    = K(1002);
        private static PropertyKey KRESP      = K(1003);
        private static PropertyKey KRESPPARAMS= K(1004);
        private static PropertyKey KCONTEXT   = K(1006);
        private static PropertyKey KTOTAL     = K(1007);
        private static PropertyKey KTOREAD    = K(1008);
        private static PropertyKey KREAD      = K(1009);
        private static PropertyKey KTOWRITE   = K(1010);
        private static PropertyKey KDATA      = K(1012);
        private static PropertyKey KOPTIMAL   = K(1013);

        /// <summary>
        /// Command ids within the CAT category. A read or write transfer always uses the start,
        /// data and end commands in that order with one context.
        /// </summary>
        private const uint CMD_NO_DATA   = 12;
        private const uint CMD_READ      = 13;
        private const uint CMD_WRITE     = 14;
        private const uint CMD_READ_DATA = 15;
        private const uint CMD_WRITE_DATA= 16;
        private const uint CMD_END       = 17;

        private IPortableDevice dev;

        /// <summary>
        /// Client information is registered before Open, which throws PtpError on a negative
        /// HRESULT. LastParams starts empty so that Reader's length checks work before the first
        /// command.
        /// </summary>
        public Wpd(string id)
        {
            dev = Create<IPortableDevice>("728a21c5-3d9e-48d7-9810-864848f0f404");
            IPortableDeviceValues v = NewValues();
            PropertyKey k = new PropertyKey(CLIENT, 2);            v.SetStringValue(ref k, "Licznik migawki Canon");
            k = new PropertyKey(CLIENT, 3);                        v.SetUnsignedIntegerValue(ref k, 1);                 // WPD_CLIENT_MAJOR_VERSION
            k = new PropertyKey(CLIENT, 4);                        v.SetUnsignedIntegerValue(ref k, 0);                 // MINOR
            k = new PropertyKey(CLIENT, 5);                        v.SetUnsignedIntegerValue(ref k, 0);                 // REVISION
            k = new PropertyKey(CLIENT, 8);                        v.SetUnsignedIntegerValue(ref k, 128 * 1024);        // SECURITY_QUALITY_OF_SERVICE
            Check(dev.Open(id, v), "Otwarcie aparatu");
            LastParams = new uint[0];
        }

        public static T Create<T>(string clsid)
        {
            // Throws if no COM class is registered for the CLSID.
            return (T)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(clsid)));
        }

        private static IPortableDeviceValues NewValues()
        {
            return Create<IPortableDeviceValues>("0c15d503-d017-47ce-9016-7b3f978721cc");
        }

        private static void Check(int hr, string what)
        {
            // A negative HRESULT prints as its unsigned hex form: -2147024891 gives "0x80070005".
            if (hr < 0) throw new PtpError(what + ": błąd 0x" + hr.ToString("X8"));
        }

        /// <summary>
        /// Checks both the HRESULT of SendCommand and the HRESULT reported inside the results. When
        /// the results hold no HRESULT value, only the first is checked.
        /// </summary>
        private IPortableDeviceValues Send(uint cmd, Action<IPortableDeviceValues> fill)
        {
            IPortableDeviceValues p = NewValues();
            Guid kat = CAT;
            p.SetGuidValue(ref KCATEGORY, ref kat);
            p.SetUnsignedIntegerValue(ref KCOMMAND, cmd);
            fill(p);
            IPortableDeviceValues r;
            Check(dev.SendCommand(0, p, out r), "Polecenie WPD " + cmd);
            int hr;
            if (r.GetErrorValue(ref KHRESULT, out hr) >= 0) Check(hr, "Polecenie WPD " + cmd);
            return r;
        }

        private static void SetOp(IPortableDeviceValues p, ushort op, uint[] args)
        {
            p.SetUnsignedIntegerValue(ref KOPCODE, op);
            IPortableDevicePropVariantCollection coll =
                Create<IPortableDevicePropVariantCollection>("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9");
            foreach (uint a in args)
            {
                // Each argument goes in as VT_UI4, with its value stored in the pointer-sized
                // field of PropVariant.
                PropVariant pv = new PropVariant { vt = PropVariant.VT_UI4, p = (IntPtr)a };
                coll.Add(ref pv);
            }
            p.SetIPortableDevicePropVariantCollectionValue(ref KPARAMS, coll);
        }

        public uint[] LastParams { get; private set; }

        /// <summary>
        /// LastParams is replaced on every call and is empty when the reply has no parameters. The
        /// returned response code is 0 when the reply has none.
        /// </summary>
        private uint Resp(IPortableDeviceValues r)
        {
            List<uint> par = new List<uint>();
            IPortableDevicePropVariantCollection coll;
            if (r.GetIPortableDevicePropVariantCollectionValue(ref KRESPPARAMS, out coll) >= 0 && coll != null)
            {
                uint n = 0;
                coll.GetCount(ref n);
                for (uint i = 0; i < n; i++)
                {
                    PropVariant pv = new PropVariant();
                    if (coll.GetAt(i, ref pv) >= 0) par.Add((uint)pv.p);
                }
            }
            LastParams = par.ToArray();
            uint rr;
            return r.GetUnsignedIntegerValue(ref KRESP, out rr) < 0 ? 0 : rr;
        }

        public uint Command(ushort op, params uint[] args)
        {
            return Resp(Send(CMD_NO_DATA, delegate(IPortableDeviceValues p) { SetOp(p, op, args); }));
        }

        /// <summary>
        /// Reads in chunks of the driver's optimal size, or 256 KiB when none is given. A 600 KiB
        /// total is read as 256, 256 and 88 KiB. The loop stops early if a step returns 0 bytes or
        /// no buffer, and the end command is then still sent with the same context.
        /// </summary>
        public uint Read(ushort op, out byte[] data, params uint[] args)
        {
            IPortableDeviceValues init = Send(CMD_READ,
                delegate(IPortableDeviceValues p) { SetOp(p, op, args); });
            IntPtr blob; Check(init.GetStringValue(ref KCONTEXT, out blob), "Kontekst transferu");
            string ctx = Marshal.PtrToStringUni(blob);
            Marshal.FreeCoTaskMem(blob);
            ulong total;
            init.GetUnsignedLargeIntegerValue(ref KTOTAL, out total);
            uint optimal;
            if (init.GetUnsignedIntegerValue(ref KOPTIMAL, out optimal) < 0 || optimal == 0) optimal = 256 * 1024;

            List<byte> all = new List<byte>();
            while ((ulong)all.Count < total)
            {
                uint want = (uint)Math.Min(optimal, total - (ulong)all.Count);
                IPortableDeviceValues r = Send(CMD_READ_DATA,
                    delegate(IPortableDeviceValues p)
                    {
                        p.SetStringValue(ref KCONTEXT, ctx);
                        p.SetUnsignedIntegerValue(ref KTOREAD, want);
                        p.SetBufferValue(ref KDATA, new byte[want], want);
                    });
                uint got;
                r.GetUnsignedIntegerValue(ref KREAD, out got);
                IntPtr buf; uint bsize;
                if (got == 0 || r.GetBufferValue(ref KDATA, out buf, out bsize) < 0) break;
                // Copies the smaller of the reported byte count and the buffer size.
                byte[] chunk = new byte[Math.Min(got, bsize)];
                Marshal.Copy(buf, chunk, 0, chunk.Length);
                Marshal.FreeCoTaskMem(buf);
                all.AddRange(chunk);
            }
            IPortableDeviceValues er = Send(CMD_END, delegate(IPortableDeviceValues p) { p.SetStringValue(ref KCONTEXT, ctx); });
            data = all.ToArray();
            return Resp(er);
        }

        /// <summary>
        /// Sends the whole buffer in a single data step, whose length is also announced as the
        /// total when the transfer opens; data must not be null.
        /// </summary>
        public uint Write(ushort op, byte[] data, params uint[] args)
        {
            IPortableDeviceValues init = Send(CMD_WRITE,
                delegate(IPortableDeviceValues p)
                {
                    SetOp(p, op, args);
                    p.SetUnsignedLargeIntegerValue(ref KTOTAL, (ulong)data.Length);
                });
            IntPtr blob; Check(init.GetStringValue(ref KCONTEXT, out blob), "Kontekst transferu");
            string ctx = Marshal.PtrToStringUni(blob);
            Marshal.FreeCoTaskMem(blob);
            Send(CMD_WRITE_DATA, delegate(IPortableDeviceValues p)
            {
                p.SetStringValue(ref KCONTEXT, ctx);
                p.SetUnsignedIntegerValue(ref KTOWRITE, (uint)data.Length);
                p.SetBufferValue(ref KDATA, data, (uint)data.Length);
            });
            return Resp(Send(CMD_END, delegate(IPortableDeviceValues p) { p.SetStringValue(ref KCONTEXT, ctx); }));
        }

        public void Dispose()
        {
            // Errors from Close are swallowed, so disposal never throws.
            try { if (dev != null) dev.Close(); } catch { }
        }
    }
}

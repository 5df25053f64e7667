/*
 * Keeps a two-way map between managed objects, keyed by their COM IUnknown pointer, and
 * ManagedShortOid values. Add keeps the IUnknown reference it obtains until a Remove call releases
 * it, and the Get overloads look entries up in either direction. Every method that reads or
 * changes the maps holds one static lock, so all instances share it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace TorraVo
{
    public class Obj2Jom
    {
        private static object syncObject = new Object();
        private readonly Dictionary<ManagedShortOid, IntPtr> OidColl =
                                new Dictionary<ManagedShortOid, IntPtr>();

        private readonly Dictionary<IntPtr, ManagedShortOid> ObjColl =
                                new Dictionary<IntPtr, ManagedShortOid>();

        public Obj2Jom()
        {
        }

        public void Add(Object obj, ManagedShortOid oid)
        {
            try
            {
                Monitor.Enter(syncObject);
                // GetIUnknownForObject adds a reference, and on the normal path the maps keep that
                // reference.
                IntPtr p = Marshal.GetIUnknownForObject(obj);

                try
                {
                    ObjColl.Add(p, oid);
                }
                catch (System.ArgumentException)
                {
                    // Reached when the object is already mapped, so its entry is replaced with the
                    // new oid.
                    ObjColl.Remove(p);
                    ObjColl.Add(p, oid);
                }

                try
                {
                    OidColl.Add(oid, p);
                }
                catch (System.ArgumentException)
                {
                    // Releases the reference held for the previous object under this oid and drops
                    // its reverse entry, then sets this object's reverse entry again, as it may be
                    // the same object.
                    Remove(oid);
                    OidColl.Add(oid, p);
                    ObjColl[p] = oid;
                }

            }
            finally
            {
                Monitor.Exit(syncObject);
            }
        }

        public ManagedShortOid Get(object obj)
        {
            // A null object or an unmapped object yields the null oid, with class and instance
            // zero.
            ManagedShortOid oid = new ManagedShortOid(0, 0);
            if (obj == null)
            {
                return oid;
            }

            // This reference serves only the lookup and is released below, after the lock is left.
            IntPtr p = Marshal.GetIUnknownForObject(obj);
            try
            {
                Monitor.Enter(syncObject);
                ObjColl.TryGetValue(p, out oid);
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
            Marshal.Release(p);
            return oid;
        }

        public Object Get(ManagedShortOid oid)
        {
            Object obj = null;
            if (oid.IsNullOid())
            {
                return null;
            }

            IntPtr p = IntPtr.Zero;
            try
            {
                Monitor.Enter(syncObject);
                OidColl.TryGetValue(oid, out p);
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
            if (p != IntPtr.Zero)
            {
                // Turns the stored pointer back into an object, and the map keeps its own
                // reference.
                obj = Marshal.GetObjectForIUnknown(p);
            }
            return obj;
        }

        public void Remove(ManagedShortOid oid)
        {
            if (oid.IsNullOid())
            {
                return;
            }
            try
            {
                Monitor.Enter(syncObject);
                IntPtr p = IntPtr.Zero;
                OidColl.TryGetValue(oid, out p);
                // The lookup runs before the removal and p stays zero if nothing was found, so an
                // unknown oid changes nothing.
                OidColl.Remove(oid);
                if (p != IntPtr.Zero)
                {
                    ObjColl.Remove(p);
                    // Drops the reference that Add kept for this entry.
                    Marshal.Release(p);
                }
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
        }

        public void Remove(object obj)
        {
            if (obj == null)
            {
                return;
            }
            try
            {
                Monitor.Enter(syncObject);
                IntPtr p = Marshal.GetIUnknownForObject(obj);
                ManagedShortOid oid = new ManagedShortOid();
                bool found = ObjColl.TryGetValue(p, out oid);
                ObjColl.Remove(p);
                // Balances the reference that GetIUnknownForObject just took.
                Marshal.Release(p);
                if (found)
                {
                    // A second release drops the reference that Add stored for this object.
                    Marshal.Release(p);
                    OidColl.Remove(oid);
                }
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
        }
    }
}

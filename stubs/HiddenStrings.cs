// Stand-in for the hidden string and resource tables of the original build (StringTable,
// twD4nHygQKlRSIpb3Y, ibUKpwbY6rPNcycdxl, App.Bootstrap). Their data is not in this source, so
// nothing is decoded: every call throws NotSupportedException naming what was asked for.
using System;

namespace StringTable
{
    public static class StringTable
    {
        public static string Get(int a_index)
        {
            throw new NotSupportedException("Hidden string " + a_index);
        }
    }

    public static class StringDecoder
    {
        public static string rvipBkvhAT(int a_index)
        {
            throw new NotSupportedException("Hidden string " + a_index);
        }
    }
}

namespace twD4nHygQKlRSIpb3Y
{
    public static class oPycpW91y0ZSMPMyTO
    {
        public static string A1BWZ4C3Gt(int a_index)
        {
            throw new NotSupportedException("Hidden string " + a_index);
        }
    }
}

namespace ibUKpwbY6rPNcycdxl
{
    public sealed class ResourceCache
    {
        public void CeNIsrgyj()
        {
            throw new NotSupportedException("Hidden resource CeNIsrgyj");
        }

        public void xdr3fCW9b()
        {
            throw new NotSupportedException("Hidden resource xdr3fCW9b");
        }
    }
}

namespace App.Bootstrap
{
    public static class Bootstrapper
    {
        public static void EnsureInitialized()
        {
            throw new NotSupportedException("Hidden bootstrap");
        }
    }
}

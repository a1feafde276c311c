/*
 * Exposes user-related JSON-RPC methods for a session: the account name from Environment, a
 * privacy setting read over a JBusBridge from the core, and an administrator check. IsUserAdmin
 * first tries the built-in Administrator role, then on Windows NT 6 and later asks for the token's
 * elevation type through GetTokenInformation.
 */
namespace RenneRa
{
    using RenneRa;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using JBusCore;
    using JBusType;
    using static JsonRpcType;
    using System.Windows;
    public partial class User : JsonRpcService
    {
        Handler ActiveHandler;
        JBusBridge coreJBus;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern Boolean GetTokenInformation(
            [In] IntPtr TokenHandle,
            [In] TokenInformationClass TokenInformationClass,
            [Out] IntPtr TokenInformation,
            [In] Int32 TokenInformationLength,
            [Out] out Int32 ReturnLength);

        [MethodImpl(MethodImplOptions.NoInlining)] public User(string a_jsonrpcSessionId = "", string a_ns = "USER") : base(a_jsonrpcSessionId, a_ns, true, false)
        {
            ActiveHandler = Handler.GetSessionHandler(a_jsonrpcSessionId);

            coreJBus = new JBusBridge("FW5JBusCore");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public string getUserName()
        {
            return Environment.UserName;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool getPrivacyAllowed()
        {
            return coreJBus.JCall("util.getSetting", new List<JSON>()).asBool();
        }

        /// <summary>
        /// A principal in the Administrator role counts as admin directly; under UAC a filtered
        /// admin token fails that test, so the elevation type decides.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [JsonRpcMethod("", "")]
        public bool IsUserAdmin()
        {
            WindowsIdentity user = WindowsIdentity.GetCurrent();

            if (user == null)
            {
                throw new InvalidOperationException(JSError.USER_NOT_AUTHENTICATED);
            }

            WindowsPrincipal principal = new WindowsPrincipal(user);

            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                return true;
            }

            // XP & 2003 
            if (Environment.OSVersion.Platform != PlatformID.Win32NT ||
                Environment.OSVersion.Version.Major < 6)
            {
                return false;
            }
            // Four bytes suffice because the elevation type comes back as a 32-bit enum; the
            // buffer is freed in finally on every path, including the throw.
            int tokenInfLength = Marshal.SizeOf(typeof(int));
            IntPtr tokenInformation = Marshal.AllocHGlobal(tokenInfLength);
            try
            {
                IntPtr handle = user.Token;
                bool result = GetTokenInformation(handle, TokenInformationClass.TokenElevationType, tokenInformation, tokenInfLength, out tokenInfLength);
                if (!result)
                {
                    var exception = Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
                    throw new InvalidOperationException(JSError.UAC_QUERY_ERROR, exception);
                }

                var elevationType = (TokenElevationType)Marshal.ReadInt32(tokenInformation);

                // Limited and Full occur only for accounts with a split UAC token, which are
                // administrators whether or not the process is elevated, so both return true;
                // Default means no split token, and the role check above already failed.
                switch (elevationType)
                {
                    case TokenElevationType.TokenElevationTypeDefault:
                        return false;
                    case TokenElevationType.TokenElevationTypeLimited:
                    case TokenElevationType.TokenElevationTypeFull:
                        return true;

                    default:
		                return false;
                }
            }
            finally
            {
                if (tokenInformation != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tokenInformation);
                }
            }
        }

    }
}

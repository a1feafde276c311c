/*
 * Reports the folder that contains the file of the executing assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MELLATEC
{
    public class UIConfig
    {


        /// <summary>
        /// NoInlining keeps GetExecutingAssembly from reporting the assembly of a caller.
        /// </summary>
        [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static String GetDriverPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}

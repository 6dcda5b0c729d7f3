/*
 * Holds empty debug print hooks; calls to Print are left out of builds without the DEBUG symbol,
 * and the Synchronized option serializes calls that remain.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace FENSAREX.BAXI
{
    static class BaxiDebug
    {
        [Conditional("DEBUG"), MethodImpl(MethodImplOptions.Synchronized)]
        static internal void Print(string message)
        {
        }

        static internal void PrintLevel1(string message)
        {
        }
    }
}

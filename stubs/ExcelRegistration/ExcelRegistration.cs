// Stand-in for Excel's COM registration. On Windows, installing Excel registers its CLSID, and
// Marshal.GetTypeFromCLSID then gives the type that Activator.CreateInstance starts. Here Register() does
// that part: a Harmony prefix answers Excel's CLSID with the Excel stand-in's Application type and leaves
// every other CLSID alone. The library's own code is not touched.
using System;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace Stubs
{
    public static class ExcelRegistration
    {
        static readonly Guid ExcelClsid = new Guid("00024500-0000-0000-C000-000000000046");
        static readonly Harmony Patched = Patch(); // Runs once, however often Register() is called.

        public static void Register()
        {
            GC.KeepAlive(Patched);
        }

        static Harmony Patch()
        {
            var harmony = new Harmony("GarroTec.ExcelInterop.ExcelRegistration");
            harmony.Patch(AccessTools.Method(typeof(Marshal), nameof(Marshal.GetTypeFromCLSID), new[] { typeof(Guid) }),
                prefix: new HarmonyMethod(typeof(ExcelRegistration), nameof(GetTypeFromCLSID)));
            return harmony;
        }

        static bool GetTypeFromCLSID(Guid clsid, ref Type __result)
        {
            if (clsid != ExcelClsid) return true;
            __result = typeof(Microsoft.Office.Interop.Excel.Application);
            return false;
        }
    }
}

/*
 * Converts scanner configuration values between the forms the native isccpp library and the rest
 * of the program use: scan type index and mode name, width index, pixel count and nanometres, and
 * exposure time and index. It also strips unwanted characters from strings. The width conversions
 * read the wavelength range from Device.DevInfo and the identifier from
 * Device.Get_Model_Identifier on every call, so their results follow the current device state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BriraTia {
    public class Helper {
        #region Dll 
        /// <summary>
        /// Every import in this class binds to this same native library name, which the platform
        /// loader resolves at run time.
        /// </summary>
        private const string DLL_FILE_NAME = "isccpp";
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_ScanConfig_ScanTypeIndexToMode", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ScanTypeIndexToModeAPI(int Index);

        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_ScanConfig_WidthItemsCount", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CfgWidthItemsCount();

        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_ScanConfig_WidthIndexToPixel", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CfgWidthIndexToPixel(int Index);

        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_ScanConfig_WidthPixelToIndex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CfgWidthPixelToIndex(int Pixel);

        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_ScanConfig_ExposureItemsCount", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CfgExpItemsCount();

        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_ScanConfig_ExposureIndexToTime", CallingConvention = CallingConvention.Cdecl)]
        public static extern double CfgExpIndexToTime(int Index);
        #endregion

        #region Variable
        /// <summary>
        /// Model identifiers whose width conversions return the input unscaled. It is an instance
        /// field, so the static conversion methods build a Helper on each call just to read it.
        /// </summary>
        private readonly List<string> Con_OneNM_PixWidth = new List<string> { "R13", "T13", "F13" };
        #endregion

        #region Method
        /// <summary>
        /// Converts the native ANSI string pointer to a managed string; a zero pointer gives null.
        /// </summary>
        public static string ScanTypeIndexToMode(int Index) {
            return Marshal.PtrToStringAnsi(ScanTypeIndexToModeAPI(Index));
        }
        /// <summary>
        /// Case-sensitive inverse of the mode names; any other text, null included, gives -1.
        /// </summary>
        public static int ScanTypeModeToIndex(string Mode) {
            switch (Mode) {
                case "Column": return 0;
                case "Hadamard": return 1;
                case "Slew": return 2;
                default: return -1;
            }
        }
        /// <summary>
        /// Width indexes start two pixels in: index 0 is pixel 2, which on an R13 model returns 2.
        /// </summary>
        public static double CfgWidthIndexToNM(int Index, bool IsFromSavedFile = false) {
            return CfgWidthPixelToNM(Index + 2, IsFromSavedFile);
        }

        /// <summary>
        /// divisor is the wavelength span split over a fixed count, 800.00158 for a 1600 to 2400
        /// range and 683.2 otherwise; for 1600 to 2400 it is 800 / 800.00158, about 0.999998, so
        /// pixel 10 gives about 9.99998.
        /// </summary>
        public static double CfgWidthPixelToNM(int Pixel, bool IsFromSavedFile = false) {
            double divisor = 0;

            if (Device.DevInfo.MinWavelength == 1600 && Device.DevInfo.MaxWavelength == 2400) {
                divisor = (Device.DevInfo.MaxWavelength - Device.DevInfo.MinWavelength) / 800.00158;
            }

            else {
                divisor = (Device.DevInfo.MaxWavelength - Device.DevInfo.MinWavelength) / 683.2;
            }

            // 一定是1, 為了方便UI
            if ((new Helper().Con_OneNM_PixWidth.FirstOrDefault(stringToCheck => stringToCheck.Contains(Device.Get_Model_Identifier(IsFromSavedFile)))) == Device.Get_Model_Identifier(IsFromSavedFile)) {
                // Reached only when the identifier equals R13, T13 or F13 exactly: the first entry
                // containing it must also equal it, so "13" is contained in "R13" but fails the
                // equality.
                return Pixel;
            }

            return Pixel * divisor;


        }
        public static int CfgWidthNMToPixel(double NM, bool IsFromSavedFile = false)
        {
            double divisor = 0;

            if (Device.DevInfo.MinWavelength == 1600 && Device.DevInfo.MaxWavelength == 2400) {
                divisor = (Device.DevInfo.MaxWavelength - Device.DevInfo.MinWavelength) / 800.00158;
            }

            else {
                divisor = (Device.DevInfo.MaxWavelength - Device.DevInfo.MinWavelength) / 683.2;
            }

            // 一定是1, 為了方便UI
            if ((new Helper().Con_OneNM_PixWidth.FirstOrDefault(stringToCheck => stringToCheck.Contains(Device.Get_Model_Identifier(IsFromSavedFile)))) == Device.Get_Model_Identifier(IsFromSavedFile)) {
                // The unscaled path truncates instead of rounding, so 10.9 gives 10.
                return (int) NM;
            }

            // Rounds to the nearest pixel, so a round trip gives the pixel count back: 11.7 nm /
            // 1.171 is 9.99, which gives 10.
            return (int) Math.Round(NM / divisor);
        }
        /// <summary>
        /// Scales the time by 1000, truncates it, and maps the seven listed products to indexes 0
        /// to 6; any other product is returned unchanged, so a time of 1 gives 1000. A mapped index
        /// is always below 635, so later checks never remap it.
        /// </summary>
        public static int CfgExpTimeToIndex(double Time) {
            int tmp = (int)(Time * 1000);
            tmp = tmp == 635 ? 0 : tmp;
            tmp = tmp == 1270 ? 1 : tmp;
            tmp = tmp == 2540 ? 2 : tmp;
            tmp = tmp == 5080 ? 3 : tmp;
            tmp = tmp == 15240 ? 4 : tmp;
            tmp = tmp == 30480 ? 5 : tmp;
            tmp = tmp == 60960 ? 6 : tmp;
            return tmp;
        }

        /// <summary>
        /// Removes every character that is not an ASCII letter, digit, space, underscore or hyphen,
        /// so "a/b.c" becomes "abc".
        /// </summary>
        public static string CheckRegex(string input) {
            Regex regex = new Regex("[^a-zA-Z0-9 _-]");
            return regex.Replace(input, "");
        }

        public static string CheckRegex_Chinese(string input) {
            // Matches pairs only, a non-word character followed by a character outside the allowed
            // set, and removes both: "a!!b" becomes "ab", while "a!b" and "中!" stay as they are,
            // since Chinese characters count as word characters.
            Regex regex = new Regex(@"[^\w][^a-zA-Z0-9 _-]");
            return regex.Replace(input, "");
        }
        #endregion

    }
}

/*
 * Declares native calls into UxTheme.dll that report whether visual styles are on and which theme
 * is active, plus two fixed margin constants.
 */
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Text;
using System.Runtime.InteropServices;


namespace PinkieControls
{
	public class WinAPI
	{
		/// <summary>
		/// Each StringBuilder must be allocated with at least the capacity passed in its matching
		/// size argument.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("UxTheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		public static extern int GetCurrentThemeName(System.Text.StringBuilder pszThemeFileName, int dwMaxNameChars, System.Text.StringBuilder pszColorBuff, int cchMaxColorChars, System.Text.StringBuilder pszSizeBuff, int cchMaxSizeChars);

		[System.Runtime.InteropServices.DllImport("UxTheme.dll")]
		public static extern bool IsAppThemed();
	}
	
	public struct BT 
	{
		public const int LeftMargin = 7;
		public const int TextMargin = 7;
	}
}

/*
 * Declares the application modes, with Standard as 0 and Trial as 1; the payment dialog's
 * membership link switches the app to Standard.
 */
using PaddleOCRSharp;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using NorlaTro.Controls;
using NorlaTro.Utils;
using WinForms = System.Windows.Forms;

namespace NorlaTro
{
    public enum AppMode
    {
        Standard = 0,
        Trial = 1
    }
}

/*
 * Holds the accounts service base address as a compile-time constant.
 */
using System.Windows;

namespace BrilaVex
{
    internal static class AppConstants
    {
        public const string CalteZoApiBaseUrl = "https://accounts.app.example";
    }
}

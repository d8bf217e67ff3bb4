// Stand-in for the Microsoft.Maui.Controls.Compatibility package: only UseMauiCompatibility.
// The compatibility layouts themselves (RelativeLayout, Constraint, ...) are in Microsoft.Maui.Controls.
using System.Reflection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Controls.Compatibility.Hosting
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>
        /// Enables the compatibility layouts: until then their constructors throw.
        /// </summary>
        public static MauiAppBuilder UseMauiCompatibility(this MauiAppBuilder builder)
        {
            typeof(Microsoft.Maui.Controls.Application).Assembly
                .GetType("Microsoft.Maui.Controls.Hosting.CompatibilityCheck")
                .GetMethod("UseCompatibility", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(null, null);
            return builder;
        }
    }
}

/*
 * Ensures a WPF Application exists, creating one only when Application.Current is null and then
 * optionally loading a named resource dictionary from Dictionaries into it.
 */
using System;
using System.Reflection;
using System.Windows;

namespace VPRS.Converters
{
    class Converter
    {
        internal static void LoadResourceFileIfRequired(string filename = null)
        {
            if (Application.Current == null)
            {
                Application.ResourceAssembly = typeof(MainWindow).Assembly;
                // Constructing an Application sets Application.Current, which the resource
                // assignment below depends on.
                var thisApplication = new Application();
                if (!string.IsNullOrEmpty(filename))
                {
                    Application.Current.Resources = (ResourceDictionary)Application.LoadComponent(new Uri($"Dictionaries\\{filename}", UriKind.Relative));
                }
            }
        }
    }
}

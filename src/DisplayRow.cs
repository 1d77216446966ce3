/*
 * Holds the text fields and a WPF brush that describe one displayed row, as a sealed class with
 * public settable properties and no logic.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace WorkMonitor
{
    public sealed class DisplayRow
    {
        public string Mark { get; set; }
        public string Name { get; set; }
        public string Project { get; set; }
        public string Source { get; set; }
        public string Status { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Typed as a WPF Brush, not a Color struct; left null until set.
        /// </summary>
        public Brush Color { get; set; }
    }
}

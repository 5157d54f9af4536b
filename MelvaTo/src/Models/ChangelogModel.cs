/*
 * Holds one release's description and notes, grouped as additions, changes and fixes, and reports
 * whether it matches the running assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelvaTo.Models
{
    public class ChangelogModel
    {
        public Version Version { get; set; }
        public string Description { get; set; }
        public bool IsCurrentVersion => Version == Assembly.GetExecutingAssembly().GetName().Version;
        public List<string> Additions { get; set; }
        public List<string> Changes { get; set; }
        public List<string> Fixes { get; set; }
    }
}

/*
 * Holds a version string and an isMLV flag; neither is set here.
 */
using System;

namespace ml_classes
{
    public class metadata
    {
        public string version { get; set; }
        public Boolean isMLV { get; set; }
    }
}

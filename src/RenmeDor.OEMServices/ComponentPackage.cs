using System;
using System.Collections.Generic;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// The HTML of one report component after a client request, with its images.
    /// </summary>
    public class ComponentPackage : BaseState
    {
        public ComponentPackage()
        {
            BinaryData = new List<BinaryData>();
        }

        public ComponentPackage(Exception e)
            : base(e)
        {
            BinaryData = new List<BinaryData>();
        }

        public string HTML { get; set; }

        public List<BinaryData> BinaryData { get; set; }
    }
}

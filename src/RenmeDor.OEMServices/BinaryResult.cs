using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// The bytes of an exported file, or the error that prevented the export.
    /// </summary>
    public class BinaryResult : BaseState
    {
        public BinaryResult()
        {
        }

        public BinaryResult(Exception e)
            : base(e)
        {
        }

        /// <summary>
        /// Successful when the exporter answered "ok"; otherwise its text is the message.
        /// </summary>
        public BinaryResult(RenmeDor.Services.ExportResult result)
        {
            if (result.text == "ok")
            {
                Bytes = result.bytes;
            }
            else
            {
                Success = false;
                Message = result.text;
            }
        }

        public byte[] Bytes { get; set; }
    }
}

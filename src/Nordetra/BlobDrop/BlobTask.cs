/*
 * Plain mutable holder of four strings and an integer, with no validation.
 */
using System;


namespace Nordetra.BlobDrop
{
    public class BlobTask
    {
        public string Action { get; set; }
        public string FilePath { get; set; }
        public string ContainerName { get; set; }
        public string BlobName { get; set; }
        /// <summary>
        /// Any int is stored, including zero or negatives.
        /// </summary>
        public int RemainingRetryCount { get; set; }
    }
}

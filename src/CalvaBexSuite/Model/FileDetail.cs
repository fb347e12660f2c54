/*
 * Turns plain file name strings into FileDetail objects for request bodies.
 */
using System.Collections.Generic;

namespace CalvaBexSuite.Model
{
    public class FileDetail
    {
        public string FileName { get; set; }

        /// <summary>
        /// Returns an empty list, never null, when files is null; otherwise each name becomes one
        /// entry, in the same order.
        /// </summary>
        public static List<FileDetail> ToList(List<string> files)
        {
            List<FileDetail> fileDetails = new List<FileDetail>();
            if (files != null)
            {
                foreach (string file in files)
                {
                    fileDetails.Add(new FileDetail { FileName = file });
                }
            }
            return fileDetails;
        }
    }
}

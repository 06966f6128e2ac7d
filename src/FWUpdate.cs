/*
 * Checks an HTTP update location for a firmware file newer than a local one and downloads it
 * decoded. The constructor reads the base URI from the FWUPDATE_URI environment variable, opens an
 * appending log and fetches the server's file list at once. Callers then use setNewestFile to pick
 * the highest-versioned matching entry, then isNewestFile to compare it with the local name and
 * record its expected checksum. After that, getNewestDecodedDataStream downloads and checksums the
 * entry, and isCrcOk compares the two checksums. Each failure is logged and leaves a code readable
 * through ERROR().
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace pridabex
{
    class FWUpdate : IDisposable
    {
        string uri;
        System.IO.MemoryStream memStream;
        string[] fileList;
        string newestFileName;
        System.Net.FtpWebRequest ftpReq;
        System.Net.WebResponse webResp;


        System.IO.StreamWriter log;
        /// <summary>
        /// XOR of the decoded values from the last download, set by getNewestDecodedDataStream; 0
        /// until then.
        /// </summary>
        int P_CRC;
        /// <summary>
        /// Checksum parsed from field 4 of the newest name by isNewestFile; isCrcOk compares it
        /// with P_CRC, and both start at 0.
        /// </summary>
        int W_CRC;
        /// <summary>
        /// Last failure code, overwritten by later failures, 0 if none: 2 name prefix mismatch, 3
        /// list fetch, 4 download, 5 wrong field count, 6 parse exception, 7 no matching entry.
        /// </summary>
        int error;

        public FWUpdate() {
            uri = Environment.GetEnvironmentVariable("FWUPDATE_URI") ?? "https://updates.example/update_test/";
            log = new System.IO.StreamWriter("fwupdate.log", true);
            fileList = getFileList();
        }


        /// <summary>
        /// Reads filelist.php below the base URI line by line, joins the lines with '?' and splits
        /// them again, so each element is one line. An empty response makes LastIndexOf return -1
        /// and Remove throw, so the catch returns null with error 3; setNewestFile then returns
        /// false.
        /// </summary>
        private string[] getFileList() {
            System.IO.StreamReader s = null;
            System.Text.StringBuilder stringBuilder = null;
            string tmp;
            System.Uri u = null;
            System.Net.WebClient client = null;

            stringBuilder = new System.Text.StringBuilder();
            tmp = null;

            try {
                u = new Uri(uri + "filelist.php");
                client = new System.Net.WebClient();
                s = new System.IO.StreamReader(client.OpenRead(u));

                tmp = s.ReadLine();
                while (tmp != null) {
                    stringBuilder.Append(tmp);
                    stringBuilder.Append("?");
                    tmp = s.ReadLine();
                }
                s.Close();
                // Drops the trailing separator so Split yields no empty last element: lines a and
                // b give a?b?, then a?b, then two entries.
                stringBuilder.Remove(stringBuilder.ToString().LastIndexOf('?'), 1);

                return stringBuilder.ToString().Split('?');
            }
            catch (Exception e) {
                log.WriteLine(" - FW: ERROR in FWUpdate::getFileList: " + e.Message);
                log.Flush();
                error = 3;
                if (s != null)
                    s.Close();
                if (webResp != null)
                    webResp.Close();
                return null;
            }
        }




        /// <summary>
        /// Needs setNewestFile to have succeeded first. Both names are split on '_' and '.' and
        /// must give exactly six fields, and fields 0 and 1 must match. Field 2 is the version, and
        /// the newest name's field 4 becomes W_CRC before the versions are compared. Example: local
        /// a_b_3_c_10.hfe against newest a_b_5_c_77.hfe gives versions 3 and 5, W_CRC 77, and true;
        /// equal versions give false.
        /// </summary>
        public bool isNewestFile(string fileName) {
            string[] newestParts = null, parts = null;

            if (newestFileName == null)
                return false;

            try {
                newestParts = newestFileName.Split(new char[] { '_', '.' });
                parts = fileName.Split(new char[] { '_', '.' });

                if (newestParts.Length != 6) {
                    log.WriteLine(" - FW ERROR length1 isNewestFile: ");
                    log.WriteLine(" - FW DATA1: " + newestFileName);
                    log.WriteLine(" - FW DATA2: " + fileName);
                    log.Flush();
                    error = 5;
                    return false;
                }

                if (parts.Length != 6) {
                    log.WriteLine(" - FW ERROR length2 isNewestFile: ");
                    log.WriteLine(" - FW DATA1: " + newestFileName);
                    log.WriteLine(" - FW DATA2: " + fileName);
                    log.Flush();

                    error = 5;
                    return false;
                }

                if (newestParts[0] != parts[0]) {
                    log.WriteLine(" - FW ERROR compare 0 isNewestFile: ");
                    log.WriteLine(" - FW DATA1: " + newestFileName);
                    log.WriteLine(" - FW DATA2: " + fileName);
                    log.Flush();
                    error = 2;
                    return false;
                }
                if (newestParts[1] != parts[1]) {
                    log.WriteLine(" - FW ERROR compare 1 isNewestFile: ");
                    log.WriteLine(" - FW DATA1: " + newestFileName);
                    log.WriteLine(" - FW DATA2: " + fileName);
                    log.Flush();
                    error = 2;
                    return false;
                }

                int fileVersion, newestVersion;
                fileVersion = Convert.ToInt32(parts[2]);
                newestVersion = Convert.ToInt32(newestParts[2]);

                // Convert.ToInt16 throws on a non-number or a value outside the 16-bit range,
                // which ends in the catch with error 6.
                W_CRC = Convert.ToInt16(newestParts[4]);

                if (newestVersion > fileVersion) {
                    log.WriteLine(" - FW isNewestFile - is NEWEST on web!");
                    log.Flush();
                    return true;
                }

            }
            catch (Exception e) {
                log.WriteLine(" - FW ERROR commnon error isNewestFile: " + e.Message);
                log.WriteLine(" - FW DATA1: " + newestFileName);
                log.WriteLine(" - FW DATA2: " + fileName);
                log.Flush();
                error = 6;
                return false;
            }

            return false;
        }



        public bool isCrcOk() {
            if (P_CRC == W_CRC) {
                log.WriteLine(" - FTP: CRC OK");
                log.Flush();

                return true;
            }
            else {
                log.WriteLine(" - FTP: CRC FAIL");
                log.Flush();
                return false;
            }
        }


        public string getFileName() {
            return newestFileName;
        }

        /// <summary>
        /// Keeps the list entry whose fields 0, 1 and 3 match the given name and whose field 2 is
        /// highest. The strict greater-than means the first of equal versions wins and versions of
        /// 0 or below are never picked. It only chooses among server entries; whether the choice is
        /// newer than the local file is left to isNewestFile.
        /// </summary>
        public bool setNewestFile(string fileName) {
            int version, tmpVersion;
            string[] parts, fileParts = null;
            int versionIndex;
            string newestName;

            parts = fileName.Split(new char[] { '_', '.' });
            if (parts.Length != 6) {
                log.WriteLine(" - FW ERROR setNewestFile: ");
                log.WriteLine(" - FW DATA: " + fileName);
                log.Flush();
                error = 5;
                return false;
            }

            if (fileList == null)
                return false;

            versionIndex = 2;
            tmpVersion = 0;
            version = 0;
            newestName = null;





            foreach (string file in fileList) {
                try {
                    fileParts = file.Split(new char[] { '_', '.' });
                }
                catch (Exception e) {
                    log.WriteLine(" - FW ERROR split in setNewestFile: " + e);
                    log.Flush();
                }

                if (fileParts.Length != 6)
                    continue;

                if (fileParts[3].CompareTo(parts[3]) != 0) {
                    continue;
                }
                if (fileParts[1].CompareTo(parts[1]) != 0) {
                    continue;
                }

                if (fileParts[0].CompareTo(parts[0]) != 0) {
                    continue;
                }

                try {
                    tmpVersion = Convert.ToInt32(fileParts[versionIndex]);
                }
                catch (Exception e) {
                    log.WriteLine(" - FW ERROR toInt in setNewestFile: " + e);
                    log.Flush();
                }

                if (tmpVersion > version) {
                    version = tmpVersion;
                    newestName = file;
                }

                continue;
            }

            if (newestName == null) {
                error = 7;
                return false;
            }

            newestFileName = newestName;

            return true;
        }


        /// <summary>
        /// Downloads the chosen entry, subtracts 38 from each character code and XORs the results
        /// into P_CRC; decoded values 5, 6 and 7 give 5^6=3, then 3^7=4. The bytes are buffered in
        /// memStream, which is rewound and returned wrapped in a new reader.
        /// </summary>
        public System.IO.StreamReader getNewestDecodedDataStream() {
            int input;
            System.IO.StreamReader streamReader;
            int checkSum;

            Uri u = null;
            System.Net.WebClient client = null;


            try {
                memStream = new System.IO.MemoryStream();


                u = new Uri(uri + newestFileName);
                client = new System.Net.WebClient();
                streamReader = new System.IO.StreamReader(client.OpenRead(u));
                checkSum = 0;
                while (streamReader.EndOfStream == false) {
                    input = streamReader.Read();
                    input = input - 38;

                    checkSum = checkSum ^ input;
                    // Convert.ToByte throws when the value falls outside 0 to 255, so any
                    // character with a code below 38, line breaks included, ends the download with
                    // error 4 and a null result.
                    memStream.WriteByte(Convert.ToByte(input));
                }
                streamReader.Close();


                P_CRC = checkSum;

                memStream.Seek(0, System.IO.SeekOrigin.Begin);
                return new System.IO.StreamReader(memStream);
            }
            catch (Exception ex) {
                log.WriteLine(" - FTP: ERROR in FWUpdate::getNewestDecodedDataStream: " + ex.Message);
                log.Flush();
                error = 4;
                return null;
            }
        }


        public int ERROR() {
            return error;
        }


        private void closeLog() {
            if (log != null) {
                log.Flush();
                log.Close();
            }
        }

        /// <summary>
        /// Only the log is released here; memStream stays wrapped by the reader returned from
        /// getNewestDecodedDataStream.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                closeLog();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

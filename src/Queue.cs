/*
 * Abstract base for the download and upload queues with their shared helpers: a saved throttle
 * limit, the speed share per transfer, remaining-time text, and turning error markers found in
 * HTML replies into readable texts. Subclasses supply getAktiveAnzahl, the count holeMaxSpeed
 * divides the limit by. The throttle setter saves to a settings key chosen by whether the runtime
 * type is exactly DownloadQueue.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web;
using System.Net.NetworkInformation;

namespace CalreVo
{
    public abstract class Queue
    {
        public bool dontpaint = false;
        public Form1 form;
        /// <summary>
        /// Writing the field directly skips the saving done by the property setter; -1 is the
        /// default.
        /// </summary>
        public long throttleSpeed = -1;
        /// <summary>
        /// The setter saves to "throttlevalue" only for exactly DownloadQueue and to
        /// "throttlevalueupload" for any other type, including classes derived from DownloadQueue.
        /// </summary>
        public long ThrottleSpeed
        {
            get { return throttleSpeed; }
            set
            {
                Anwendungsdaten anwendungsdaten = Anwendungsdaten.Instance;
                throttleSpeed = value;
                if (GetType() == typeof(DownloadQueue))
                {
                    anwendungsdaten.setEinstellungen("throttlevalue", value.ToString());
                }
                else
                {
                    anwendungsdaten.setEinstellungen("throttlevalueupload", value.ToString());
                }
            }
        }

        /// <summary>
        /// Splits the limit evenly: ThrottleSpeed 256 with 4 active transfers gives 256*1000/4 =
        /// 64000, while zero or one active gets the whole 256000. A negative limit or any exception
        /// returns -1.
        /// </summary>
        public long holeMaxSpeed()
        {
            try
            {
                if (ThrottleSpeed < 0)
                    return -1;
                int anzahl = getAktiveAnzahl();
                if (anzahl < 2)
                    return ThrottleSpeed * 1000;
                return (ThrottleSpeed * 1000) / anzahl;
            }
            catch
            {
                return -1;
            }
        }

        public object[] ermittelEinheit(long bytes)
        {
            return Form1.ermittelEinheit(bytes);
        }

        /// <summary>
        /// Formats (filesize - gesendeteBytes) / speed, using integer division, as minutes and
        /// seconds: 150000 bytes left at 1000 per second is 150 s, giving "2:30", and 7 s gives
        /// "00:07". Minutes are not zero-padded or split into hours; a speed of zero or less gives
        /// "00:00".
        /// </summary>
        public string ermittelRemainingTime(int speed, long filesize, long gesendeteBytes)
        {
            string result;
            if (speed > 0)
            {
                long bytes_to_go = filesize - gesendeteBytes;
                long timeInSeconds = bytes_to_go / speed;
                if (timeInSeconds < 10)
                {
                    result = "00:0" + timeInSeconds;
                }
                else if (timeInSeconds < 60)
                {
                    result = "00:" + timeInSeconds;

                }
                else
                {
                    double nummerischeMinuten = (timeInSeconds / 60d);
                    int min = (int)System.Math.Floor(nummerischeMinuten);
                    result = min + ":";
                    int sec = (int)(timeInSeconds % 60);
                    if (sec < 10)
                    {
                        result += "0" + sec;
                    }
                    else
                    {
                        result += sec;
                    }
                }
            }
            else
            {
                result = "00:00";
            }
            return result;
        }

        public abstract int getAktiveAnzahl();

        /// <summary>
        /// Finds "&lt;!-- E#n --&gt;" markers and returns the number of the last one. It returns -1
        /// when there is no match or the text has fewer than two characters.
        /// </summary>
        public int getHtmlErrorCode(string stringContent)
        {
            int errorCode = -1;
            if (stringContent.Length > 1)
            {
                // One or more digits sit between "E#" and the following whitespace.
                string basepattern = "\\<!--\\sE#(?<zahl>[0-9]+)\\s--\\>";
                // IgnoreCase also lets a lower-case "e#" match.
                Regex reg = new Regex(basepattern, RegexOptions.IgnoreCase);

                for (Match match = reg.Match(stringContent); match.Success; match = match.NextMatch()) {
                   errorCode = Form1.getIntValue(match.Groups["zahl"].Value);
                }
            }
            return errorCode;
        }

        /// <summary>
        /// Selectable throttle steps; 0 is a step of its own, apart from the negative limit for
        /// which holeMaxSpeed returns -1.
        /// </summary>
        public static long[] SpeedWerte = { 0, 1, 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024, 2048 };

        /// <summary>
        /// Numbers of 400 and below go through the switch; unlisted ones such as 0, 3 or 400 give
        /// an empty string.
        /// </summary>
        public string getHtmlErrorCodeText(int zahl)
        {
            // Values above 400 are treated as HTTP status codes: 500 and above is a server error, 403
            // is the traffic limit, and everything else below 500 is a client error.
            if (zahl > 400)
            {
                if (zahl >= 500)
                {
                    return "SERVER ERROR";
                }
                else if (403 == zahl)
                {
                    return "TRAFFICLIMIT REACHED";
                }
                else
                {
                    return "CLIENT ERROR";
                }
            }
            else
            {
                // E#
                switch (zahl)
                {
                    // -1 is also what getHtmlErrorCode returns when no marker is found.
                    case -1:
                        return "FILE 0 BYTES - NO UPLOAD";

                    case 1:
                        // E1
                        return "ACCOUNT NOT FOUND";

                    case 2:
                        // E2
                        return "PASSWORD WRONG";

                    case 4:
                        // E4
                        return "NOT AVAILABLE";

                    case 5:
                        // E5
                        return "FILE DELETED FROM SERVERS";

                    case 6:
                        // E6
                        return "INCOMPLETE FILE";

                    case 7:
                        // E7
                        return "SERVER PROBLEM";

                    case 8:
                        // E8
                        return "ACCOUNT EXPIRED";

                    case 9:
                        // E9
                        return "TRAFFICLIMIT REACHED";

                    case 10:
                        // E10
                        return "FILE NO LONGER ON SERVER (internal failure)";

                    default:
                        return "";
                }
            }
        }
    }
}

/*
 * Gates a Ventuz scene component on license files stored on the machine, and keeps a forward-only
 * time so that expiry cannot be undone by setting the clock back. The first read of
 * LicenseBase.LicenseInfos loads the licenses: it reads dongle serials, or a machine hash when
 * there are none, and loads one .lic XML file per serial. It RSA-decodes each file's signature
 * into JSON and builds a LicenseInfo, plus a DateChecker for each time-limited license. A
 * background thread then asks NTP for the time and takes the latest of the clock, network, stored
 * and creation times, writing that time back every five minutes. The License component calls
 * UpdataKeys in its constructor, after deserialization and on each Post validation, to filter
 * licenses by Company and LicLabels and register their keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Management;
using System.Net;
using System.Net.Sockets;
using Ventuz.Kernel;
using Ventuz.Kernel.CModel;
using Ventuz.Kernel.Gfx;
using Ventuz.Kernel.IO;
using Ventuz.License;
using System.Xml;
using static Sollemex.License;
using System.Threading;
using Utilities.Fairy;

namespace Sollemex
{

    [MetaData]
    [KfNodeAttr]
    public class License : VComponent, IValueGenerator, IFinalDeserializationCallback
    {
        /// <summary>
        /// Extension part of the decoded license JSON. Content holds '|'-separated labels and
        /// starts as an empty string, so the Split in LicenseDecode yields no labels unless a value
        /// is supplied.
        /// </summary>
        public class Exten
        {
            public string Signature;
            public string Content = "";
        };
        /// <summary>
        /// Shape of the JSON decrypted from a license signature, filled by fastJSON. Dates stay as
        /// text here and are parsed in LicenseDecode.
        /// </summary>
        public class LicenseVC
        {
            public string Version;
            public string Number;
            public string Type;
            public string Id;
            public string CreateDate;
            public string LimitDate;
            public string Company;
            public Exten Extension = new Exten();
            public Dictionary<string, string> Keys = new Dictionary<string, string>();
        };

        /// <summary>
        /// Parsed license used for filtering. Id is the serial or machine hash the file was loaded
        /// for. LimiteDate is DateTime.MaxValue for licenses without a limit, and MinValue when the
        /// limit text could not be parsed.
        /// </summary>
        public class LicenseInfo
        {
            public string Id;
            public System.DateTime CreateDate;
            public System.DateTime LimiteDate;
            public string Company;
            public List<string> Labels = new List<string>();
            public Dictionary<string, string> Keys = new Dictionary<string, string>();
        }
        public class LicenseBase
        {
            /// <summary>
            /// Null until the first read of LicenseInfos. The getter assigns the list before
            /// calling LicenseInit, so LicenseInit's own reads of LicenseInfos reach this same list
            /// instead of starting the load again.
            /// </summary>
            private static List<LicenseInfo> licenseInfos = null;
            public static List<LicenseInfo> LicenseInfos
            {
                get
                {
                    if (licenseInfos == null)
                    {
                        licenseInfos = new List<LicenseInfo>();
                        LicenseInit();
                    }
                    return licenseInfos;
                }
            }
            /// <summary>
            /// The one checker thread, started by the first LicenseInit that finds at least one
            /// license.
            /// </summary>
            private static Thread checkThread_ = null;
            /// <summary>
            /// One DateChecker per time-limited license, keyed by license Id; a later license with
            /// the same Id replaces the earlier checker. Code that iterates it locks the
            /// dictionary, because the checker thread and the NTP thread walk it too.
            /// </summary>
            private static Dictionary<string, DateChecker> dateCheckers = new Dictionary<string, DateChecker>();

            /// <summary>
            /// Tracks the latest plausible current time for one license, so that winding the system
            /// clock back does not extend the license. The candidates are the clock, the NTP time,
            /// two persisted copies, the creation date and the time saved with the scene.
            /// </summary>
            public class DateChecker
            {
                public readonly string id;
                /// <summary>
                /// Name used for both the file and the registry value of this license: the absolute
                /// hash code of the id joined with the creation time text.
                /// </summary>
                public readonly string idCode;
                public DateTime creatTime;
                public DateTime limiteTime;
                /// <summary>
                /// The setter only moves forward. Assigning an earlier time is ignored, so the
                /// value is the latest one ever assigned.
                /// </summary>
                public DateTime SaveTime
                {
                    get { return saveTime; }
                    set { if (saveTime < value) saveTime = value; }
                }
                /// <summary>
                /// Last NTP time, converted to local time and set by the network thread. It stays
                /// MinValue until a reply arrives, so it loses every comparison in GetMaxTime until
                /// then.
                /// </summary>
                public DateTime NetDateTime = DateTime.MinValue;
                DateTime saveTime = DateTime.MinValue;

                public DateChecker(string id, DateTime creatTime, DateTime limiteTime)
                {
                    this.id = id;
                    this.creatTime = creatTime;
                    this.limiteTime = limiteTime;
                    idCode = Math.Abs((id + creatTime.ToString()).GetHashCode()).ToString();
                }
                public bool IsValid()
                {
                    return IsValid(GetMaxTime());
                }
                /// <summary>
                /// The comparison is strict, so a time exactly equal to limiteTime still counts as
                /// valid.
                /// </summary>
                public bool IsValid(System.DateTime time)
                {
                    if (time > limiteTime)
                        return false;
                    return true;
                }
                /// <summary>
                /// Persists the time twice: as text in a file named idCode under the user's
                /// AppData\Local\Microsoft\Windows folder, and as a registry value under HKCU. Each
                /// write has its own catch, so one copy can still be written when the other fails.
                /// </summary>
                public void WriteTime(System.DateTime timeToWrite)
                {
                    try
                    {
                        // HOMEPATH carries no drive letter, so the path resolves against the
                        // current drive.
                        var targetPath = Environment.GetEnvironmentVariable("HOMEPATH");
                        targetPath += @"\AppData\Local\Microsoft\Windows\";
                        var targetFileName = targetPath + idCode;
                        System.IO.File.WriteAllText(targetFileName, timeToWrite.ToString());
                    }
                    catch { }

                    try
                    {
                        using (var rk = Microsoft.Win32.Registry.CurrentUser)
                        {
                            var MyCustomSoftwareKey = @"SOFTWARE\\Microsoft\\Windows\\Help";
                            // OpenSubKey returns null when the key does not exist, and the
                            // resulting exception is swallowed. GetMaxTime uses CreateSubKey,
                            // which creates the key, so writes succeed once a read has run.
                            var rkey = rk.OpenSubKey(MyCustomSoftwareKey, true);
                            rkey.SetValue(idCode, timeToWrite.ToString());
                        }
                    }
                    catch { }
                }
                /// <summary>
                /// Returns the latest of the clock, NetDateTime, the file copy, the registry copy,
                /// creatTime and saveTime. Missing or unreadable copies stay MinValue and drop out.
                /// Example: if the clock is set back to day 10 while the file holds day 20, day 20
                /// is returned and the limit check sees day 20.
                /// </summary>
                public DateTime GetMaxTime()
                {
                    var fileDateTime = DateTime.MinValue;
                    try
                    {
                        var targetPath = Environment.GetEnvironmentVariable("HOMEPATH");
                        targetPath += @"\AppData\Local\Microsoft\Windows\";
                        var targetFileName = targetPath + idCode;
                        if (System.IO.File.Exists(targetFileName))
                        {
                            var s = System.IO.File.ReadAllText(targetFileName);
                            // Parsed with the current culture, matching the ToString that
                            // WriteTime uses on the same machine.
                            fileDateTime = System.Convert.ToDateTime(s);
                        }
                    }
                    catch { }

                    var registDatetime = DateTime.MinValue;
                    try
                    {
                        using (var rk = Microsoft.Win32.Registry.CurrentUser)
                        {
                            var MyCustomSoftwareKey = @"SOFTWARE\\Microsoft\\Windows\\Help";
                            var rkey = rk.CreateSubKey(MyCustomSoftwareKey);
                            // GetValue returns null when the value is missing, and
                            // Convert.ToDateTime(null) gives DateTime.MinValue, so a missing value
                            // simply loses the comparisons below.
                            registDatetime = System.Convert.ToDateTime(rkey.GetValue(idCode, null));
                        }
                    }
                    catch { }

                    var nowDateTime = System.DateTime.Now;
                    if (nowDateTime < NetDateTime)
                        nowDateTime = NetDateTime;
                    if (nowDateTime < fileDateTime)
                        nowDateTime = fileDateTime;
                    if (nowDateTime < registDatetime)
                        nowDateTime = registDatetime;
                    if (nowDateTime < creatTime)
                        nowDateTime = creatTime;
                    if (nowDateTime < saveTime)
                        nowDateTime = saveTime;
                    // The time is mirrored to this text file only when the file already exists; it
                    // is never created here.
                    if (System.IO.File.Exists(@"C:\ventuz\LicenseTimeInfo.txt"))
                    {
                        System.IO.File.WriteAllText(@"C:\ventuz\LicenseTimeInfo.txt", nowDateTime.ToString());
                    }
                    return nowDateTime;
                }
            }

            /// <summary>
            /// Process-wide latest time, starting at type load. The property setter only moves it
            /// forward, while LicenseInit and ThreadChecker assign the field directly and bypass
            /// that rule.
            /// </summary>
            static System.DateTime dateTime = System.DateTime.Now;
            public static System.DateTime DateTime
            {
                get { return dateTime; }
                set
                {
                    if (value > dateTime)
                        dateTime = value;
                }
            }
            /// <summary>
            /// Asks the Ventuz license API for dongle serials and writes each signed value as
            /// unsigned decimal text; for example -1 becomes "18446744073709551615". DriveLetters
            /// has one slot per serial, but only the first slot is filled, from the last out value,
            /// and it stays '\0' when that value is null.
            /// </summary>
            static private string[] GetDongleSerials(out char[] DriveLetters)
            {
                List<string> arr = new List<string>();
                Nullable<Int64> minSerial;
                Nullable<char> param6;
                long[] ret = LicInfo.GetSerials(false, out minSerial, out param6);
                foreach (var item in ret)
                {
                    arr.Add(((UInt64)item).ToString());
                }
                DriveLetters = new char[arr.Count];
                if (arr.Count > 0)
                    DriveLetters[0] = (char)((param6 == null) ? 0 : (param6.GetValueOrDefault()));
                return arr.ToArray();
            }

            /// <summary>
            /// Machine fingerprint used when no dongle is found. It joins the processor IDs, the C:
            /// volume serial and the MAC address of the first IP-enabled adapter with commas, then
            /// MD5-hashes them into 32 uppercase hex characters.
            /// </summary>
            static string GetMocID()
            {
                string m_cpu;
                m_cpu = "";
                ManagementClass mcCpu = new ManagementClass("win32_Processor");
                ManagementObjectCollection moc = mcCpu.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    m_cpu = m_cpu + "," + mo["ProcessorId"].ToString();
                }

                ManagementClass Mc = new ManagementClass("win32_logicaldisk");
                ManagementObjectCollection Moc = Mc.GetInstances();
                foreach (ManagementObject m in Moc)
                {
                    if (m["DeviceID"].ToString() == "C:")
                    {
                        m_cpu = m_cpu + "," + m["VolumeSerialNumber"].ToString();
                        break;
                    }
                }

                ManagementClass MC = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection MOC = MC.GetInstances();
                foreach (ManagementObject m in MOC)
                {
                    if ((Boolean)m["IPEnabled"])
                    {
                        m_cpu = m_cpu + "," + m["MacAddress"].ToString();
                        break;
                    }
                }
                // Drops the leading comma added in front of the first processor ID.
                m_cpu = m_cpu.Substring(1);
                var md5 = new MD5CryptoServiceProvider();
                var bye = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(m_cpu);
                var md5Data = md5.ComputeHash(bye);
                var hexvalues = "";
                for (int i = 0; i < md5Data.Length; i++)
                {
                    hexvalues += md5Data[i].ToString("X2");
                }
                return hexvalues;
            }

            /// <summary>
            /// Base64-decodes the input and splits it into 256-byte blocks. Each block is raised to
            /// the public exponent modulo the modulus, and the payloads are concatenated into UTF-8
            /// text. Bytes beyond the last whole 256-byte block are ignored.
            /// </summary>
            static string DecryptUsingPublic(string dataEncrypted)
            {
                BigInteger modulus, exponent, B, A;

                modulus = BigInteger.Parse("23280131685333342658047262156852061746769082175251683444206053334540193405876878693738657477872268317856292667252197809437896554333336506202506974348138035386326862151834698930637856823046690177824584638812315601972633271169143200974028267155587757977997453133708885970019379288049143130534562334241964841845936871009745743321502259975704072139448850415183053603775715681773587477660160958588258667936659744715408186671956291425821724923083719451068873864262711832919892672391075375930977822519824084299799925960926250356813644269620208304560534091761659762449473247840970476928758039725128736149227517700357061555003");
                exponent = BigInteger.Parse("65537");
                string result;
                Byte[] receiveBytes = System.Convert.FromBase64String(dataEncrypted);
                Byte[] bytes = new Byte[65535];
                int offset = 0;
                for (int i = 0; i < receiveBytes.Length / 256; i++)
                {
                    Byte[] block = new Byte[256];
                    Array.Copy(receiveBytes, i * 256, block, 0, 256);
                    // BigInteger's byte constructor is little-endian while the blocks are
                    // big-endian, hence the reversal. When the top byte has its high bit set, a
                    // zero byte is appended so the value reads as positive.
                    Array.Reverse(block);
                    if ((block[block.Length - 1] & 0x80) > 0)
                    {
                        byte[] tempBlock = new byte[block.Length];
                        Array.Copy(block, tempBlock, block.Length);
                        block = new byte[tempBlock.Length + 1];
                        Array.Copy(tempBlock, block, tempBlock.Length);
                    }
                    B = new BigInteger(block);
                    A = BigInteger.ModPow(B, exponent, modulus);
                    // ToByteArray is little-endian and drops leading zeros, so the bytes are
                    // reversed back. The payload starts after the first zero byte: for 01 FF FF 00
                    // 61 62, j is 4 and "ab" is copied.
                    var value = A.ToByteArray();
                    Array.Reverse(value);
                    int j = Array.FindIndex(value, b => b == 0) + 1;
                    Array.Copy(value, j, bytes, offset, value.Length - j);
                    offset += value.Length - j;
                }
                result = System.Text.Encoding.UTF8.GetString(bytes, 0, offset);
                return result;
            }
            /// <summary>
            /// Empty text or "00000000" means no limit and returns MaxValue. Text with neither '-'
            /// nor '/' is read as YYYYMMDD and given the time 23:59:59. Parse failures are logged
            /// and return MinValue, which makes the license count as already expired.
            /// </summary>
            private static System.DateTime StrToDateTime(string limitdate_, string ID)
            {
                if (string.IsNullOrEmpty(limitdate_) || limitdate_ == "00000000")
                    return DateTime.MaxValue;
                try
                {
                    if (limitdate_.Split('-').Length < 2 && limitdate_.Split('/').Length < 2)
                    {
                        // The parse only checks that the text is numeric; non-numeric text throws
                        // into the catch.
                        var tint = int.Parse(limitdate_);
                        limitdate_ = limitdate_.Substring(0, 4) + "-" + limitdate_.Substring(4, 2) + "-" + limitdate_.Substring(6, 2) + " 23:59:59";
                    }
                    return System.Convert.ToDateTime(limitdate_);
                }
                catch
                {
                    VLog.Info("License", string.Format("License:{0} limitdate is not right format : {1}!", ID, limitdate_));
                }
                return DateTime.MinValue;
            }
            /// <summary>
            /// Decrypts the signature and deserializes a LicenseVC. For "ventuz dongle" licenses,
            /// the Id embedded in the JSON must equal the serial the file was loaded for. Any
            /// exception, including bad Base64, bad JSON, an Id mismatch or an unparsable
            /// CreateDate, is logged and turns into null.
            /// </summary>
            private static LicenseInfo LicenseDecode(string str, string ID)
            {
                try
                {
                    var strjson = DecryptUsingPublic(str);
                    var obj = fastJSON.JSON.Instance.ToObject<LicenseVC>(strjson);
                    if (obj.Type == "ventuz dongle")
                    {
                        if (obj.Id != ID)
                            throw new Exception("ID is not right!");
                    }
                    var licenseInfo = new LicenseInfo();
                    licenseInfo.Id = ID;
                    licenseInfo.Company = obj.Company;
                    licenseInfo.CreateDate = System.DateTime.Parse(obj.CreateDate);
                    licenseInfo.LimiteDate = StrToDateTime(obj.LimitDate, ID);
                    foreach (var item in obj.Keys)
                    {
                        licenseInfo.Keys[item.Key] = item.Value;
                    }
                    var tmparr = obj.Extension.Content.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in tmparr)
                    {
                        licenseInfo.Labels.Add(item);
                    }
                    return licenseInfo;
                }
                catch
                {
                    VLog.Info("License", string.Format("License for {0} check failed!", ID));
                }
                return null;
            }

            /// <summary>
            /// For each serial, loads License_&lt;serial&gt;.lic from the drive letter paired with
            /// it when that letter is D to Z, otherwise or on failure from C:\Ventuz\License. It
            /// then decodes extension/signature and records the license and its checker, seeds
            /// dateTime from every checker's GetMaxTime and starts the checker thread once. Both
            /// exits return false; success shows only as a non-empty LicenseInfos.
            /// </summary>
            public static bool LicenseInit()
            {
                Utilities.Tools.Log.Info("License", "Begin LicenseCheck");
                bool ret = false;

                char[] DriveLetters;
                string[] sarr = GetDongleSerials(out DriveLetters);
                if (sarr.Length == 0)
                    sarr = new string[] { GetMocID() };
                int index_char = 0;
                foreach (var item in sarr)
                {
                    var doc = new System.Xml.XmlDocument();
                    try
                    {
                        // index_char pairs each serial with DriveLetters by position, and it is
                        // advanced on both the failure and the success path to stay aligned.
                        if (DriveLetters != null && DriveLetters.Length > index_char && DriveLetters[index_char] > 'C' && DriveLetters[index_char] <= 'Z')
                        {
                            try
                            {
                                doc.Load(DriveLetters[index_char] + @":\" + @"Ventuz\License\License_" + item + ".lic");
                            }
                            catch
                            {
                                doc.Load(@"C:\Ventuz\License\License_" + item + ".lic");
                            }
                        }
                        else
                        {
                            doc.Load(@"C:\Ventuz\License\License_" + item + ".lic");
                        }
                    }
                    catch
                    {
                        VLog.Info("License", string.Format("Loard \"{0}\" faled!", @"C:\Ventuz\License\License_" + item + ".lic"));
                        ++index_char;
                        continue;
                    }
                    ++index_char;
                    try
                    {
                        System.Xml.XmlElement root = null;
                        System.Xml.XmlNode node = null;
                        root = doc.DocumentElement;
                        node = root.SelectSingleNode("extension/signature");
                        var li = LicenseDecode(node.InnerText, item);
                        if (li != null)
                        {
                            LicenseInfos.Add(li);
                            if (li.LimiteDate != DateTime.MaxValue)
                                dateCheckers[li.Id] = new DateChecker(li.Id, li.CreateDate, li.LimiteDate);
                            VLog.Info("License", li.Id);
                        }
                    }
                    catch
                    {
                        VLog.Info("License", string.Format("License Version for {0} is not supported.!", item));
                    }
                }
                // With no licenses, a modal error is shown and the method returns before the
                // checker thread is started.
                if (LicenseInfos.Count == 0)
                {
                    VLog.Error("License", $"您没有权限运行此场景！\r\nYou have no authority to run this scene!", VPopup.Modal);
                    return false;
                }

                var tmpdatetime = System.DateTime.Now;

                lock (dateCheckers)
                {
                    foreach (var item in dateCheckers.Values)
                    {
                        DateTime dateTime = item.GetMaxTime();
                        if (tmpdatetime < dateTime)
                            tmpdatetime = dateTime;
                    }
                }
                dateTime = tmpdatetime;
                if (checkThread_ == null)
                {
                    checkThread_ = new System.Threading.Thread(ThreadChecker);
                    checkThread_.Start();
                }
                return ret;
            }

            /// <summary>
            /// Loops forever. Each pass starts an NTP fetch if none is pending and checks every
            /// checker against its latest time, reporting once if none is valid. It then sleeps
            /// five minutes, advances the time by five minutes and persists it. The fetch clears
            /// thread_net only on failure, so a failed fetch is retried on the next pass while a
            /// successful one is not repeated.
            /// </summary>
            public static void ThreadChecker()
            {
                System.Threading.Thread.CurrentThread.IsBackground = true;
                System.Threading.Thread.Sleep(100);

                Thread thread_net = null;
                while (true)
                {
                    if (thread_net == null)
                    {
                        thread_net = new Thread(() =>
                        {
                            try
                            {
                                byte[] ntpData = new byte[48];
                                string ntpServer = "pool.ntp.org"; // pool server 

                                // Setting the Leap Indicator, Version Number and Mode values
                                ntpData[0] = 0x1B; // LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode)

                                var addresses = Dns.GetHostEntry(ntpServer).AddressList;

                                // The UDP port number assigned to NTP is 123
                                IPEndPoint ipEndPoint = new IPEndPoint(addresses[0], 123);
                                // NTP uses UDP

                                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                                socket.Connect(ipEndPoint);

                                //Stops code hang if NTP is blocked
                                socket.ReceiveTimeout = 10000;

                                socket.Send(ntpData);
                                socket.Receive(ntpData);
                                socket.Close();

                                //Offset to get to the "Transmit Timestamp" field (time at which the reply 
                                //departed the server for the client, in 64-bit timestamp format."
                                ulong intPart = BitConverter.ToUInt32(ntpData, 40);
                                //Offset to get to the fraction part of the "Transmit Timestamp" field
                                ulong fractPart = BitConverter.ToUInt32(ntpData, 44);

                                //Convert From big-endian to little-endian
                                intPart = SwapEndianness(intPart);
                                fractPart = SwapEndianness(fractPart);

                                // The Transmit Timestamp counts seconds since 1900 plus a fraction
                                // of 2^32; for example, a fraction of 0x80000000 adds 500 ms.
                                var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);

                                //**UTC** time
                                var networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds((long)milliseconds);

                                // Converted to local time because GetMaxTime compares it against
                                // DateTime.Now.
                                var networkDateTime_loc = networkDateTime.ToLocalTime();

                                lock (dateCheckers)
                                {
                                    foreach (var item in dateCheckers.Values)
                                    {
                                        item.NetDateTime = networkDateTime_loc;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                thread_net = null;
                                VLog.Info("Unknown error." + e.Message);
                            }
                        });
                        thread_net.Start();
                    }
                    // With no checkers, every license is unlimited and the check passes. Otherwise
                    // at least one checker must be valid.
                    bool bValid = dateCheckers.Count == 0;

                    var nowDateTime = System.DateTime.Now;
                    lock (dateCheckers)
                    {
                        foreach (var item in dateCheckers.Values)
                        {
                            DateTime dateTime = item.GetMaxTime();
                            if (nowDateTime < dateTime)
                                nowDateTime = dateTime;

                            if (item.IsValid(nowDateTime))
                                bValid = true;
                        }
                    }
                    if (!bValid)
                        VLog.Error("System", "Graphical rendering encounter unexpected error.(" + nowDateTime.ToString() + ")", VPopup.Once);
                    // 3000 sleeps of 100 ms make five minutes.
                    for (int i = 0; i < 5 * 600; ++i) System.Threading.Thread.Sleep(100);
                    // The five minutes slept are added to the time measured before sleeping, so
                    // the stored time keeps advancing even if the clock was set back during the
                    // sleep.
                    nowDateTime = nowDateTime.AddMinutes(5);
                    dateTime = nowDateTime;

                    lock (dateCheckers)
                    {
                        foreach (var item in dateCheckers.Values)
                        {
                            item.WriteTime(nowDateTime);
                        }
                    }
                }
            }

            /// <summary>
            /// Convert big-endian to little-endian
            /// </summary>
            private static uint SwapEndianness(ulong x)
            {
                // Reverses the low four bytes; for example 0x11223344 becomes 0x44332211.
                // BitConverter read the bytes in host order, and this swap restores the network
                // byte order.
                return (uint)(((x & 0x000000ff) << 24) +
                               ((x & 0x0000ff00) << 8) +
                               ((x & 0x00ff0000) >> 8) +
                               ((x & 0xff000000) >> 24));
            }
            /// <summary>
            /// 获取字符串的md5码
            /// </summary>
            public static string CreateMD5Hash(string input)
            {
                // Step 1, calculate MD5 hash from input
                System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);

                // Step 2, convert byte array to hex string
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    // Lowercase hex, giving 32 characters, unlike the uppercase form in GetMocID.
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }

            /// <summary>
            /// Reads LicenseInfos first so that licenses and checkers are loaded. It then pushes
            /// the scene's saved time into each checker, whose SaveTime keeps only later values.
            /// </summary>
            public static void UpdataSaveTime(DateTime saveTime)
            {
                var infoList = LicenseInfos;

                lock (dateCheckers)
                {
                    foreach (var item in dateCheckers.Values)
                    {
                        item.SaveTime = saveTime;
                    }
                }
            }

            /// <summary>
            /// Cached reflection handle to the static Authorization.AddNewKey(string, string,
            /// string) in the assembly of Utilities.Tools.Log, resolved on first use.
            /// </summary>
            static MethodInfo mAddKey = null;
            /// <summary>
            /// Keys already registered, by key name. A key is registered once per process, and the
            /// first value seen wins.
            /// </summary>
            static Dictionary<string, object[]> keys = new Dictionary<string, object[]>();
            /// <summary>
            /// Keeps licenses that LicenseBase.DateTime has not passed, whose Company is listed
            /// when company is given, and whose labels match. Groups separated by ';' must all
            /// match, and within a group any alternative separated by '|', ',' or a space is
            /// enough. For example, "A|B;C" needs (A or B) and C. A license labelled "All" skips
            /// the label test. The keys of the licenses that remain are then registered.
            /// </summary>
            public static List<LicenseInfo> UpdataKeys(string company, string labels)
            {
                var licenseInfoList = LicenseInfos;
                if (licenseInfoList.Count == 0)
                    return licenseInfoList;
                var companys = new List<string>((company??"").Split(new char[] { '|', ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
                var labelsss = new List<List<string>>();
                foreach (var str in (labels??"").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    labelsss.Add(new List<string>(str.Split(new char[] { '|', ',',' ' }, StringSplitOptions.RemoveEmptyEntries)));
                }

                licenseInfoList = licenseInfoList.FindAll(x =>
                {
                    // Uses the forward-only DateTime rather than the clock, so setting the clock
                    // back does not bring an expired license back.
                    if (x.LimiteDate <= DateTime)
                        return false;

                    // The company text is split on '|', ',' and ';', so the '|'-joined form the
                    // constructor writes matches here.
                    if (!string.IsNullOrWhiteSpace(company) && !companys.Contains(x.Company))
                        return false;

                    if (x.Labels.Contains("All"))
                        return true;
                    
                    foreach (var outlabel in labelsss)
                    {
                        bool bfind = false;
                        foreach (var label in outlabel)
                        {
                            if (x.Labels.Contains(label))
                            {
                                bfind = true;
                                break;
                            }
                        }
                        if (!bfind)
                            return false;
                    }
                    return true;
                });
                if (licenseInfoList.Count == 0)
                    return licenseInfoList;

                if (mAddKey == null)
                {
                    var at = typeof(Utilities.Tools.Log).Assembly.GetType("Authorization");
                    mAddKey = at.GetMethod("AddNewKey", new Type[] { typeof(string), typeof(string), typeof(string) });
                }
                foreach (var item in licenseInfoList)
                {
                    foreach (var kp in item.Keys)
                    {
                        if (keys.ContainsKey(kp.Key))
                            continue;
                        // The arguments are the key name, the key value, and an MD5 of the key
                        // name wrapped in fixed prefix and suffix text.
                        keys[kp.Key] = new object[] { kp.Key, kp.Value, CreateMD5Hash("SALT_PREFIX_PLACEHOLDER_" + kp.Key + ".SALT_SUFFIX_PLACEHOLDER") };
                        mAddKey.Invoke(null, keys[kp.Key]);
                    }
                }

                return licenseInfoList;
            }
        }

        static Dictionary<VSite, int> licenses = new Dictionary<VSite, int>();

        protected VString _Company;
        protected VString _LicLabels;

        protected VString _SaveTime;

        protected VBoolean _FairyEnable;

        /// <summary>
        /// Both Post and Prepare are requested so that ValidateComponent2 runs its two branches.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.Post | BGroup.Prepare;
            }
        }

        FairyServer _FairyServer = null;
        bool inited = false;

        /// <summary>
        /// Calls UpdataKeys with no filter, which also triggers license loading. With no valid
        /// license it shows a modal error and throws, so the node cannot be created. Otherwise
        /// Company is filled with the distinct non-blank companies joined by '|', for example
        /// "X|Y".
        /// </summary>
        public License(VSite site, string name)
            : base(site, name)
        {

            Kernel.MetaDataHelper.Init();

            _Company = new VString(BGroup.Initialize, this, "");
            _LicLabels = new VString(BGroup.Initialize, this, "");

            _SaveTime = new VString(BGroup.Initialize, this, "");

            _FairyEnable = new VBoolean(BGroup.Initialize, this, true);

            List<LicenseInfo> licenseInfoList = LicenseBase.UpdataKeys(null, null);

            if (licenseInfoList == null || licenseInfoList.Count == 0)
            {
                VLog.Error(this, string.Format("您没有权限运行此场景！\r\nYou have no authority to run this scene!\r\nBy {0}.", Company), VPopup.Modal);
                throw new Exception("没有权限运行。\r\nHave no authority. By Sollemex.");
            }
            {
                List<string> companys = new List<string>();
                foreach (var li in licenseInfoList)
                {
                    if (string.IsNullOrWhiteSpace(li.Company))
                        continue;
                    if (!companys.Contains(li.Company))
                        companys.Add(li.Company);
                }
                Company = string.Join("|", companys);
            }
            // OnDeserialization subscribes this handler again. disposeFairy checks for null, so a
            // second call does nothing.
            Disposing += disposeFairy;
        }

        [VCategory(("Setup"))]
        [DefaultValue("")]
        public string Company
        {
            get
            {
                return _Company.Value;
            }

            set
            {
                _Company.SetValue(value);
            }
        }
        [VCategory(("Setup"))]
        [DefaultValue("")]
        public string LicLabels
        {
            get
            {
                return _LicLabels.Value;
            }

            set
            {
                _LicLabels.SetValue(value);
            }
        }

        [VCategory(("FairyServer"))]
        [DefaultValue(true)]
        public bool FairyEnable
        {
            get
            {
                return _FairyEnable.Value;
            }

            set
            {
                _FairyEnable.SetValue(value);
            }
        }

        /// <summary>
        /// Bindable text holding LicenseBase.DateTime, refreshed in Prepare. When a scene is
        /// loaded, it feeds UpdataSaveTime so that the time saved with the scene counts toward
        /// expiry.
        /// </summary>
        [VBindable(VBindableSupport.In | VBindableSupport.Out)]
        [VCategory(("State"))]
        public string SaveTime
        {
            get
            {

                return _SaveTime.Value;
            }

            set
            {
                _SaveTime.SetValue(value);
            }
        }
        /// <summary>
        /// Writes version 1 and then four values; Deserialize must read them back in this same
        /// order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {

            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_Company);
            serializer.Write(_LicLabels);
            serializer.Write(_SaveTime);
            serializer.Write(_FairyEnable);
        }

        /// <summary>
        /// Replaces the property objects created in the constructor with the stored ones, in the
        /// order Serialize wrote them.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            Kernel.MetaDataHelper.Init();
            base.Deserialize(deserializer, context);
            var version = deserializer.ReadVersion(1);
            _Company = (VString)deserializer.ReadObject();
            _LicLabels = (VString)deserializer.ReadObject();
            _SaveTime = (VString)deserializer.ReadObject();
            _FairyEnable = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// Runs after loading. It feeds the saved time in when it parses, then applies the stored
        /// Company and LicLabels filter. If nothing matches, it shows a modal error and throws;
        /// otherwise SaveTime is overwritten with the current forward-only time.
        /// </summary>
        public void OnDeserialization(object sender, System.Runtime.Serialization.StreamingContext context)
        {
            if (System.DateTime.TryParse(SaveTime, out DateTime dtime))
                LicenseBase.UpdataSaveTime(dtime);
            var suss = LicenseBase.UpdataKeys(Company, LicLabels).FirstOrDefault();
            if (suss == null)
            {
                VLog.Error(this, string.Format("您没有权限运行此场景！\r\nYou have no authority to run this scene!\r\nBy {0}.", Company), VPopup.Modal);
                throw new Exception("Have no authority.");
            }
            SaveTime = LicenseBase.DateTime.ToString();
            Disposing += disposeFairy;
        }

        /// <summary>
        /// Static, so the placement warning appears once per process across all License nodes.
        /// </summary>
        static bool alerted = false;


        /// <summary>
        /// Evaluates changes of this component before next rendering.
        /// </summary>
        /// <param name="device">The device in use.</param>
        /// <param name="groups">The update groups. See also <see cref = "BGroup"/></param>
        /// <returns>New additional update groups.</returns>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // On Post, the first pass warns when the node is not directly under a
            // VModuleMainContainer. The FairyServer is then started or disposed to follow
            // FairyEnable, and the filter is rechecked; a failed match only warns once and does
            // not throw.
            if ((groups & BGroup.Post) != 0)
            {
                if (!inited)
                {
                    inited = true;
                    if (!alerted && !(Parent is VModuleMainContainer))
                    {
                        alerted = true;
                        VLog.Warning(this, "License Node should put in layer level.\r\nLicense节点应该放置到layer层级。", VPopup.Once);
                    }
                }
                if (FairyEnable)
                {
                    if (_FairyServer == null)
                    {
                        _FairyServer = new FairyServer();
                        _FairyServer.ServerInit(this);
                        Ventuz.Kernel.VLog.Info(this, "Start Fairy Server! " + _FairyServer.GetHashCode());
                    }
                }
                else
                {
                    disposeFairy(this, null);
                }
                var s = License.LicenseBase.UpdataKeys(Company, LicLabels).FirstOrDefault();
                if (s == null)
                {
                    VLog.Warning(this, string.Format("您将没有权限打开此场景！要继续吗？\r\nYou will have no authority to open this scene!\r\nWill continue?\r\n{0},{1}", Company,LicLabels), VPopup.Once);
                }
            }

            if ((groups & BGroup.Prepare) != 0)
            {
                // On Prepare, publishes the forward-only time and ticks the server with
                // RendererUpTime scaled by 10^7 (1.5 becomes 15000000). OutputData is added so
                // that bound outputs pick up the new SaveTime.
                _SaveTime.SetValue(License.LicenseBase.DateTime.ToString());
                _FairyServer?.tick((long)(VRenderer.RendererUpTime * 10000000));
                groups |= BGroup.OutputData;
            }

            return groups;

        }

        /// <summary>
        /// Safe to call repeatedly. The hash code is logged before the field is cleared, so this
        /// line pairs with the matching start message.
        /// </summary>
        void disposeFairy(object sender, System.EventArgs e)
        {
            if (_FairyServer != null)
            {
                _FairyServer.Dispose();
                Ventuz.Kernel.VLog.Info("FairyServer", "Dispose Fairy Server! " + _FairyServer.GetHashCode());
                _FairyServer = null;
            }
        }
    }
}

/*
 * Records playback events per account in an XML file under the user data folder and later uploads
 * them. Log turns a resource into an Event, and AddEvent rereads that account's whole log, appends
 * the event and rewrites the file. SendData first turns each live log into a timestamped .to_send
 * snapshot, so new events start a fresh file. It then posts each snapshot as JSON with the
 * account's stored credentials and deletes the snapshot once the service accepts it. Callers reach
 * all of this through the single static instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using IxdaVan.Model;
using System.IO;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Windows;

namespace IxdaVan.ViewModel
{
    public class EventLogger
    {
        private readonly string sessionID;
        private readonly string deviceID;

        /// <summary>
        /// Created when the type is first used; the constructor is private, so this is the only
        /// instance.
        /// </summary>
        private static readonly EventLogger singleton = new EventLogger();

        public static EventLogger Singleton
        {
            get { return singleton; }
        }

        private EventLogger()
        {
            this.sessionID = Guid.NewGuid().ToString();
            this.deviceID = EventLogger.GetMacAddress();
        }

        /// <summary>
        /// Builds Name=Value pairs from each public property whose value isn't null, joined with
        /// &amp; and not URL-encoded; an object with A=1, B=null, C="x" gives "A=1&amp;C=x".
        /// </summary>
        public string GetQueryString(object obj)
        {
            var properties = from p in obj.GetType().GetProperties()
                             where p.GetValue(obj, null) != null
                             select p.Name + "=" + p.GetValue(obj, null).ToString();

            return String.Join("&", properties.ToArray());
        }

        private string GetFileName(int AccountId)
        {
            // One log per account, so account 42 maps to "42.logs.xml"; SendData relies on the id
            // being the text before the first dot.
            return Path.Combine(SolvoMexService.UserDataPath, AccountId + ".logs.xml");
        }

        public void Log(Resource resource, string type, Segment segment = null)
        {
            
            DateTime now = DateTime.Now;

            // DeliveryType depends on whether the resource is stored locally, and a missing
            // Duration is logged as 0.
            Event evt = new Event
            {
                Type = type,
                AccountId = resource.Product.AccountId,
                DeliveryType = resource.IsDownloaded ? "download" : "streaming",
                ProductId = resource.Product.ProductId,
                ResourceId = resource.ResourceId,
                Segment = segment,
                UserId = resource.Product.User.Id,
                MediaLength = resource.Duration.GetValueOrDefault(),
                OccurredAt = EventLogger.ToUnixTime(now)
            };

            this.AddEvent(evt);
        }
        
        private static string GetMacAddress()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            string macAddress = string.Empty;
            // Keeps the first non-empty physical address in enumeration order; once one is found,
            // later adapters are ignored.
            foreach (NetworkInterface adapter in nics)
            {
                if (macAddress == String.Empty)
                {
                    macAddress = adapter.GetPhysicalAddress().ToString();
                }
            }
            return macAddress;
        }

        public static DateTime FromUnixTime(long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        public static long ToUnixTime(DateTime date)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Converts to UTC before subtracting, so local times give the same value; fractional
            // seconds are rounded, so 90.4 seconds after the epoch gives 90.
            return Convert.ToInt64((date.ToUniversalTime() - epoch).TotalSeconds);
        }

        public void SendData()
        {
            // Any exception ends the whole pass silently; files already handled stay as they are,
            // and the rest wait for the next call.
            try
            {
                IEnumerable<string> files = Directory.EnumerateFiles(SolvoMexService.UserDataPath, "*.logs.xml");
                foreach (string file in files)
                {
                    // Strips the directory and one separator to leave the bare name, such as
                    // "42.logs.xml".
                    string fileName = file.Substring(SolvoMexService.UserDataPath.Length + 1);
                    string tempFile = Path.Combine(SolvoMexService.UserDataPath, "tmp." + fileName + "." + ToUnixTime(DateTime.Now)); 
                    // The live log is moved away first, so events logged during the copy start a
                    // new file rather than mixing into this snapshot.
                    File.Move(file, tempFile);
                    // The tick-level timestamp keeps snapshots from different runs apart, since an
                    // unsent one can remain for a later pass.
                    string fileToSend = Path.Combine(SolvoMexService.UserDataPath, fileName + String.Format(".{0:yyyyMMddHHmmssfffffff}.to_send", DateTime.Now));
                    File.WriteAllText(fileToSend, File.ReadAllText(tempFile));
                    File.Delete(tempFile);
                }

                files = Directory.EnumerateFiles(SolvoMexService.UserDataPath, "*.to_send");
                foreach (string file in files)
                {                    
                    String fileName = file.Substring(SolvoMexService.UserDataPath.Length + 1);
                    // The account id is the text before the first dot, so
                    // "42.logs.xml.<stamp>.to_send" gives 42.
                    int accountId = Convert.ToInt32(fileName.Split('.')[0]);
                    UserCredential credential = AccountHelper.getLoginCredential(accountId);
                    // A deleted account's log stays unsent and does not stop the others.
                    if (credential == null)
                        continue;
                    
                    EventLog eventLog = LoadFromFile(accountId, file);
                    
                    if (SolvoMexService.Instance.SendEvents(credential.Email, credential.Password, JsonConvert.SerializeObject(eventLog,Formatting.Indented)))
                    {
                        // The snapshot is deleted only when the service reports success, so a
                        // failed upload is retried on a later call.
                        File.Delete(file);
                    }
                    
                }
            }
            catch (Exception)
            {
            }
        }

        private void AddEvent(Event ev)
        {
            // Each event reads and rewrites the whole file, so the cost grows with the number of
            // unsent events.
            EventLog log = this.LoadFromFile(ev.AccountId);
            log.events.Add(ev);
            this.SaveToFile(log,ev.AccountId);
        }

        public void SaveToFile(EventLog eventLog, int accountId)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(EventLog));
            try
            {
                // FileMode.Create truncates any existing log, so the serialized list replaces it
                // entirely.
                using (FileStream fs = new FileStream(GetFileName(accountId), FileMode.Create))
                {
                    serializer.Serialize(fs, eventLog);
                    fs.Flush();
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                // Write failures are shown to the user instead of thrown, so the caller keeps
                // running but the log on disk is not updated.
                MessageBox.Show("Log: " + ex.Message);
            }
        }
        
        public EventLog LoadFromFile(int accountId, string filePath = null)
        {
            filePath = filePath ?? GetFileName(accountId);

            try
            {
                // A missing file is the normal empty case, as for a new account or right after
                // SendData has moved the log away.
                if (!File.Exists(filePath))
                {
                    return new EventLog();
                }

                EventLog eventLog;
                XmlSerializer serializer = new XmlSerializer(typeof(EventLog));
                // FileShare.ReadWrite lets the file be read while another handle has it open for
                // writing.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    eventLog = (EventLog)serializer.Deserialize(fs);
                }

                return eventLog;
            }
            catch (Exception)
            {
                // A log that can't be read counts as empty, so the event being added is kept.
                return new EventLog();
            }
        }
    }
}

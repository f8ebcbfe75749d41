/*
 * Talks to an XML-over-HTTP message service and turns its free-text messages into user status
 * updates. GetLastRID and GetMsgs each build an XML request carrying the Authentication element,
 * POST it through GetXML and GetData, and read ReturnMessage elements from the reply; GetMsgs
 * blocks until at least one arrives. GetSC pulls the device id, time and free-text message out of
 * that reply. GetUserStatus then parses the text into an UpdateRealtimeUserStatus with one
 * instrument record, sensor readings, alarm states and optional GPS. Each step's outputs are the
 * next step's inputs, and no state is kept beyond the static name strings.
 */
using protobuf.channel.model;
using System;
using System.IO;
using System.Net;
using System.Xml;
using message.common;
using message.raeinstrument;
using message.operation.usermng;
using message.model.user;


namespace Device
{
    public class PTDevice
    {
        /// <summary>
        /// Element and attribute names for the request and reply XML, plus the account id and
        /// credential text placed in every Authentication element. They are public, static and
        /// writable, so changing one alters every later request.
        /// </summary>
        public static string GETLASTIDENTIFIER = "GetLastIdentifier";
        public static string AUTHENTICATION = "Authentication";
        public static string ID = "id";
        public static string IDVALUE = "PT_ACCOUNT_ID";
        public static string PASSWORD = "PT_PASSWORD_PLACEHOLDER";
        public static string RETURNMESSAGE = "ReturnMessage";
        public static string RID = "rid";
        public static string REQUESTDELIVERY = "RequestDelivery";
        public static string NAME = "name";
        public static string FREETEXTMESSAGE = "FreetextMessage";
        public static string ADC = "AdC";

        /// <summary>
        /// Asks the service for the newest message identifier. Returns false with an empty lastRID
        /// when url is null or empty, and true only when the first ReturnMessage in the reply
        /// carries a non-empty rid attribute.
        /// </summary>
        public static bool GetLastRID(string url,out string lastRID)
        {
            try
            {
                lastRID = string.Empty;

                if (string.IsNullOrEmpty(url))
                {
                    return false;
                }

                // Request shape: a GetLastIdentifier root holding one Authentication element,
                // whose id attribute is the account and whose text is the credential, saved with a
                // version 1.0 declaration.
                XmlDocument wholeDoc = new XmlDocument();
                XmlDeclaration xmldecl = wholeDoc.CreateXmlDeclaration("1.0", null, null);
                wholeDoc.AppendChild(xmldecl);

                XmlElement getLastIdentifier = wholeDoc.CreateElement(GETLASTIDENTIFIER);
                wholeDoc.AppendChild(getLastIdentifier);

                XmlElement authentication = wholeDoc.CreateElement(AUTHENTICATION);
                authentication.SetAttribute(ID, IDVALUE);
                XmlText text = wholeDoc.CreateTextNode(PASSWORD);
                authentication.AppendChild(text);

                getLastIdentifier.AppendChild(authentication);

                string strInput = GetXML(wholeDoc);
                string strOutput = GetData(url, strInput);

                // Output Format
                XmlDocument output = new XmlDocument();
                // GetData returns an empty string when the status is not OK, and LoadXml throws
                // XmlException on it instead of this method returning false.
                output.LoadXml(strOutput);
                XmlElement outputRoot = output.DocumentElement;

                // GetElementsByTagName searches all descendants, so a ReturnMessage at any depth
                // counts; the loop keeps only the first one's rid.
                XmlNodeList list = outputRoot.GetElementsByTagName(RETURNMESSAGE);
                foreach (XmlNode node in list)
                {
                    lastRID = ((XmlElement)node).GetAttribute(RID);
                    break;
                }

                return !string.IsNullOrEmpty(lastRID);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Requests delivery of messages from the given rid and returns the whole reply XML in
        /// msgs. Both url and rid must be non-empty; otherwise it returns false without sending
        /// anything.
        /// </summary>
        public static bool GetMsgs(string url, string rid, out string msgs)
        {
            try
            {
                msgs = string.Empty;

                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(rid))
                {
                    return false;
                }

                XmlDocument wholeDoc = new XmlDocument();
                XmlDeclaration xmldecl = wholeDoc.CreateXmlDeclaration("1.0", null, null);
                wholeDoc.AppendChild(xmldecl);

                XmlElement requestDelivery = wholeDoc.CreateElement(REQUESTDELIVERY);
                wholeDoc.AppendChild(requestDelivery);

                XmlElement authentication = wholeDoc.CreateElement(AUTHENTICATION);
                authentication.SetAttribute(ID, IDVALUE);
                XmlText text = wholeDoc.CreateTextNode(PASSWORD);
                authentication.AppendChild(text);

                requestDelivery.AppendChild(authentication);

                XmlElement returnMessage = wholeDoc.CreateElement(RETURNMESSAGE);
                // The rid goes on a ReturnMessage element inside RequestDelivery, next to the
                // Authentication element.
                returnMessage.SetAttribute(RID, rid);

                requestDelivery.AppendChild(returnMessage);

                string strInput = GetXML(wholeDoc);
                string strOutput = GetData(url, strInput);

                // Output Format
                XmlDocument output = new XmlDocument();
                output.LoadXml(strOutput);
                XmlElement outputRoot = output.DocumentElement;

                XmlNodeList list = outputRoot.GetElementsByTagName(RETURNMESSAGE);
                int sequence = list.Count;
                // Resends the same request every 5000 ms until the reply holds a ReturnMessage.
                // There is no attempt limit or timeout, so the calling thread stays blocked while
                // the service answers with none, and any parse or HTTP failure ends the wait by
                // throwing.
                while (sequence == 0)
                {
                    // No Record, polling again
                    System.Threading.Thread.Sleep(5000);
                    strOutput = GetData(url, strInput);
                    output.LoadXml(strOutput);
                    sequence = output.DocumentElement.GetElementsByTagName(RETURNMESSAGE).Count;
                }

                // msgs is the raw reply document, which GetSC parses again.
                msgs = strOutput;
                return !string.IsNullOrEmpty(msgs);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Picks the free-text message from a delivery reply. It walks ReturnMessage elements from
        /// last to first and stops at the first one holding a State named FreetextMessage. Example:
        /// with three messages where only the second has free text, the third is read first and
        /// sets ptId and timestamp, then the second matches and supplies all three outputs.
        /// </summary>
        public static bool GetSC(string msgs, out string ptId, out DateTime timestamp, out string sc)
        {
            try
            {
                ptId = string.Empty;
                // These defaults stand when msgs is empty (returns false) or has no ReturnMessage
                // (returns true with these values).
                timestamp = DateTime.Now;
                sc = string.Empty;

                if (string.IsNullOrEmpty(msgs))
                {
                    return false;
                }

                XmlDocument output = new XmlDocument();
                output.LoadXml(msgs);
                XmlElement outputRoot = output.DocumentElement;

                XmlNodeList list = outputRoot.GetElementsByTagName(RETURNMESSAGE);
                int sequence = list.Count;
                // ptId and timestamp are overwritten on every message visited. When none has free
                // text, they end up from the first message and sc stays empty, yet the method
                // still returns true.
                for (int i = sequence - 1; i >= 0; i--)
                {
                    XmlNode node = list[i];
                    // AdC and Status are direct children of ReturnMessage; if either is missing,
                    // the cast yields null and reading it throws NullReferenceException.
                    XmlNode node_ADC = node.SelectSingleNode(ADC);
                    ptId = ((XmlElement)node_ADC).InnerText;
                    XmlNode node_Status = node.SelectSingleNode("Status");
                    string strTime = ((XmlElement)node_Status).GetAttribute("time");
                    // DateTime.Parse uses the current culture and throws FormatException on
                    // unparseable text.
                    timestamp = DateTime.Parse(strTime);
                    bool bSC = false;
                    // Path relative to the message: MessageData, then StateData, then each State
                    // child.
                    XmlNodeList list_State = node.SelectNodes("MessageData/StateData/State");
                    foreach (XmlNode inner in list_State)
                    {
                        string name = ((XmlElement)inner).GetAttribute(NAME);
                        if (name == FREETEXTMESSAGE)
                        {
                            sc = ((XmlElement)inner).InnerText;
                            bSC = true;
                            break;
                        }
                    }

                    if (bSC)
                    {
                        break;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Parses free text into a status update. sc must be exactly two lines split on '\n'. The
        /// second line holds ';'-separated fields: account with '@', instrument as name-serial, a
        /// comma list of sensor and worn items, longitude,latitude, and a battery field. Returns
        /// null for empty input, a wrong line count or fewer than two fields.
        /// </summary>
        public static UpdateRealtimeUserStatus GetUserStatus(string ptId, DateTime timestamp, string sc)
        {
            try
            {
                if (string.IsNullOrEmpty(ptId) || string.IsNullOrEmpty(sc))
                {
                    return null;
                }

                string[] fields = sc.Split('\n');
                if (fields.Length != 2)
                {
                    return null;
                }

                // Example second line
                // "worker7@site;Unit-1234;CO-HIGH-35,ManDown-Warning;-122.1,37.4;Bat-Low" gives
                // account "worker7", product "Unit", serial "1234", a CO reading of 35 with
                // HighValue, a man-down warning, longitude -122.1, latitude 37.4, user_label2
                // "Low" and a FAULT instrument status.
                string[] detail = fields[1].Split(';');
                if (detail.Length < 2)
                {
                    return null;
                }

                // Keeps the text before the last '@'; without any '@', LastIndexOf returns -1 and
                // Substring throws ArgumentOutOfRangeException.
                string userAccount = detail[0].Substring(0, detail[0].LastIndexOf('@'));

                // Only the first two '-' pieces are used, so a serial containing '-' is cut there.
                // A field without '-' makes instrument[1] throw IndexOutOfRangeException.
                string[] instrument = detail[1].Split('-');

                UpdateRealtimeUserStatus updateRealtimeUserStatus = new UpdateRealtimeUserStatus();
                updateRealtimeUserStatus.user_status = new message.model.user.UserStatus();
                updateRealtimeUserStatus.user_status.user_account = userAccount;
                updateRealtimeUserStatus.user_status.phone_id = ptId;
                // Whole seconds from 1970-01-01 to timestamp, taken as-is with no time-zone
                // conversion and truncated by the cast; 1970-01-02 00:00:30 gives 86430. The same
                // value stamps the instrument record below.
                updateRealtimeUserStatus.user_status.gmt_update_time = (long)(timestamp - (new DateTime(1970, 1, 1))).TotalSeconds;
                // Starting statuses; a man-down or panic item below replaces them.
                updateRealtimeUserStatus.user_status.user_alarm_status = (ushort)(UserAlarmStatus.NMLauncher);
                updateRealtimeUserStatus.user_status.worker_status = (ushort)(WorkerStatus.NMLauncher);

                InstrumentRealtimeInfo instrumentRealtimeInfo = new InstrumentRealtimeInfo();
                instrumentRealtimeInfo.common_info = new InstrumentCommonInfo();
                instrumentRealtimeInfo.common_info.product_name = instrument[0];
                instrumentRealtimeInfo.common_info.serial_number = instrument[1];
                instrumentRealtimeInfo.common_info.product_id = 0xFE0F0000;
                instrumentRealtimeInfo.common_info.is_from_app = true;

                instrumentRealtimeInfo.basic_info = new InstrumentRealtimeBaiscInfo();
                instrumentRealtimeInfo.basic_info.device_active = DeviceActive.ACTIVE;

                instrumentRealtimeInfo.record_info = new InstrumentRecordInfo();
                instrumentRealtimeInfo.record_info.gmt_timestamp = updateRealtimeUserStatus.user_status.gmt_update_time;
                instrumentRealtimeInfo.record_info.instrument_fault_status = 0;
                instrumentRealtimeInfo.record_info.power_type = 0;
                instrumentRealtimeInfo.record_info.app_alarm = 0;
                instrumentRealtimeInfo.record_info.hardware_info = 0;
                instrumentRealtimeInfo.record_info.instrument_alarm_status = 0;
                // Default label, replaced by the second battery piece when a fifth field is
                // present.
                instrumentRealtimeInfo.record_info.user_label2 = "Normal";

                bool gasAlarm = false;
                string sensor = detail.Length > 2 ? detail[2] : string.Empty;
                if (!string.IsNullOrEmpty(sensor))
                {
                    // Each comma item is sorted by its count of '-' pieces: three means
                    // gas-state-reading, two means ManDown-phase, one means Panic. Items of any
                    // other shape are skipped.
                    string[] sensorGas = detail[2].Split(',');
                    foreach (string s in sensorGas)
                    {
                        string[] detail_s = s.Split('-');
                        if (detail_s.Length == 3)
                        {
                            // Sensor
                            SensorRecordInfo sensorRecordInfo = new SensorRecordInfo();
                            // Only O2, H2S, CO and LEL get sensor ids and units; any other gas
                            // name is still added, with common_info left at its defaults.
                            sensorRecordInfo.common_info = new SensorCommonInfo();

                            // Parse sensor
                            if (detail_s[0] == "O2")
                            {
                                sensorRecordInfo.common_info.sensor_id = 7;
                                sensorRecordInfo.common_info.sensor_name = "O2";
                                sensorRecordInfo.common_info.unit_id = 1;
                                sensorRecordInfo.common_info.unit_name = "%";
                                sensorRecordInfo.common_info.decimal_point = 1;
                            }
                            else if (detail_s[0] == "H2S")
                            {
                                sensorRecordInfo.common_info.sensor_id = 2;
                                sensorRecordInfo.common_info.sensor_name = "H2S";
                                sensorRecordInfo.common_info.unit_id = 0;
                                sensorRecordInfo.common_info.unit_name = "ppm";
                                sensorRecordInfo.common_info.decimal_point = 1;
                            }
                            else if (detail_s[0] == "CO")
                            {
                                sensorRecordInfo.common_info.sensor_id = 1;
                                sensorRecordInfo.common_info.sensor_name = "CO";
                                sensorRecordInfo.common_info.unit_id = 0;
                                sensorRecordInfo.common_info.unit_name = "ppm";
                                sensorRecordInfo.common_info.decimal_point = 1;
                            }
                            else if (detail_s[0] == "LEL")
                            {
                                sensorRecordInfo.common_info.sensor_id = 9;
                                sensorRecordInfo.common_info.sensor_name = "LEL";
                                sensorRecordInfo.common_info.unit_id = 39;
                                sensorRecordInfo.common_info.unit_name = "%LEL";
                                sensorRecordInfo.common_info.decimal_point = 0;
                            }

                            // Every recognized alarm word sets gasAlarm. An unrecognized word
                            // records Normal detection mode and leaves the alarm status unset.
                            if (detail_s[1] == "LOW")
                            {
                                sensorRecordInfo.sensor_alarm_status = (uint)(SensorAlarmStatus.LowValue);
                                gasAlarm = true;
                            }
                            else if (detail_s[1] == "HIGH")
                            {
                                sensorRecordInfo.sensor_alarm_status = (uint)(SensorAlarmStatus.HighValue);
                                gasAlarm = true;
                            }
                            else if (detail_s[1] == "STEL")
                            {
                                sensorRecordInfo.sensor_alarm_status = (uint)(SensorAlarmStatus.STELValue);
                                gasAlarm = true;
                            }
                            else if (detail_s[1] == "TWA")
                            {
                                sensorRecordInfo.sensor_alarm_status = (uint)(SensorAlarmStatus.TELValue);
                                gasAlarm = true;
                            }
                            else if (detail_s[1] == "ALARM")
                            {
                                sensorRecordInfo.sensor_alarm_status = (uint)(SensorAlarmStatus.SensorFault);
                                gasAlarm = true;
                            }
                            else
                            {
                                sensorRecordInfo.sensor_detection_mode = (uint)(SensorDetectionMode.Normal);
                            }

                            // The reading is parsed with the current culture; non-numeric text
                            // throws FormatException and aborts the whole parse.
                            sensorRecordInfo.reading = Convert.ToSingle(detail_s[2]);

                            instrumentRealtimeInfo.record_info.sensor_record_info.Add(sensorRecordInfo);
                        }
                        else if (detail_s.Length == 2)
                        {
                            // Worn Status
                            if (detail_s[0] == "ManDown")
                            {
                                // Items are applied in order, so a later ManDown or Panic item
                                // overwrites statuses set by an earlier one; "ManDown-Alarm,Panic"
                                // ends as PANIC.
                                if (detail_s[1] == "Warning")
                                {
                                    instrumentRealtimeInfo.basic_info.worn_status = (int)(WorkerDownPhase.PRE);
                                    updateRealtimeUserStatus.user_status.worker_status = (ushort)(WorkerStatus.MDWARNING);
                                    updateRealtimeUserStatus.user_status.user_alarm_status = (ushort)(UserAlarmStatus.MDWARNING);
                                }
                                else if (detail_s[1] == "Alarm")
                                {
                                    instrumentRealtimeInfo.basic_info.worn_status = (int)(WorkerDownPhase.HEL);
                                    updateRealtimeUserStatus.user_status.worker_status = (ushort)(WorkerStatus.MDALARM);
                                    updateRealtimeUserStatus.user_status.user_alarm_status = (ushort)(UserAlarmStatus.MDALARM);
                                }
                                else if (detail_s[1] == "Panic")
                                {
                                    instrumentRealtimeInfo.basic_info.worn_status = (int)(WorkerDownPhase.PANIC);
                                    updateRealtimeUserStatus.user_status.worker_status = (ushort)(WorkerStatus.PANIC);
                                    updateRealtimeUserStatus.user_status.user_alarm_status = (ushort)(UserAlarmStatus.PANIC);
                                }

                                // Any ManDown item flags the alarm, even one with an unrecognized
                                // phase that changes no status.
                                gasAlarm = true;
                            }
                        }
                        else if (detail_s.Length == 1)
                        {
                            if (detail_s[0] == "Panic")
                            {
                                instrumentRealtimeInfo.basic_info.worn_status = (int)(WorkerDownPhase.PANIC);
                                updateRealtimeUserStatus.user_status.user_alarm_status = (ushort)(UserAlarmStatus.PANIC);
                                updateRealtimeUserStatus.user_status.worker_status = (ushort)(WorkerStatus.PANIC);
                                gasAlarm = true;
                            }
                        }
                    }
                }

                // GPS Data
                string gpsData = detail.Length > 3 ? detail[3] : string.Empty;
                // GPS is used only when the fourth field splits into exactly two comma parts,
                // longitude first. Separate GpsData objects are filled for the user position and
                // for the instrument record.
                if (!string.IsNullOrEmpty(gpsData))
                {
                    string[] gps = detail[3].Split(',');
                    if (gps.Length == 2)
                    {
                        updateRealtimeUserStatus.user_status.user_position = new message.model.user.UserPosition();
                        updateRealtimeUserStatus.user_status.user_position.gps_data = new message.raeinstrument.GpsData();
                        updateRealtimeUserStatus.user_status.user_position.gps_data.lng = Convert.ToSingle(gps[0]);
                        updateRealtimeUserStatus.user_status.user_position.gps_data.lat = Convert.ToSingle(gps[1]);

                        instrumentRealtimeInfo.record_info.gps_data = new message.raeinstrument.GpsData();
                        instrumentRealtimeInfo.record_info.gps_data.lng = Convert.ToSingle(gps[0]);
                        instrumentRealtimeInfo.record_info.gps_data.lat = Convert.ToSingle(gps[1]);
                    }
                }

                // Battery / BLE
                if(detail.Length  > 4 && !string.IsNullOrEmpty(detail[4]))
                {
                    // The battery field must contain a '-', otherwise battery[1] throws
                    // IndexOutOfRangeException; only the second piece is kept.
                    string[] battery = detail[4].Split('-');
                    
                    instrumentRealtimeInfo.record_info.user_label2 = battery[1];
                }

                // FAULT is set when any gas alarm, man-down or panic item was seen, and NORMAL
                // otherwise.
                instrumentRealtimeInfo.record_info.instrument_alarm_status = (ushort)(gasAlarm ? InstrumentAlarmStatus.FAULT : InstrumentAlarmStatus.NORMAL);
                // Adds this single instrument entry to the user status.
                updateRealtimeUserStatus.user_status.instrument_info_array.Add(instrumentRealtimeInfo);
                
                return updateRealtimeUserStatus;

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the document as indented text into a memory stream and reads it back as a string.
        /// </summary>
        private static string GetXML(XmlDocument doc)
        {
            try
            {
                string strXML = string.Empty;

                using (MemoryStream stream = new MemoryStream())
                {
                    XmlTextWriter writer = new XmlTextWriter(stream, null);
                    writer.Formatting = System.Xml.Formatting.Indented;
                    doc.Save(writer);
                    // Rewinds before reading; after Save the position is at the end, and ReadToEnd
                    // would return an empty string.
                    stream.Position = 0;
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        strXML = sr.ReadToEnd();
                    }
                }

                return strXML;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// POSTs input as text/xml and returns the body only for a 200 OK reply, or an empty string
        /// for other success codes. Error status codes make GetResponse throw WebException instead.
        /// </summary>
        private static string GetData(string url, string input)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "text/xml";
                // The request body must be fully written and its stream closed before GetResponse
                // is called.
                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(input);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                string strOutput = string.Empty;
                using (HttpWebResponse response = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    if (response != null && response.StatusCode == HttpStatusCode.OK)
                    {
                        StreamReader sr = new StreamReader(response.GetResponseStream());
                        strOutput = sr.ReadToEnd();
                        sr.Close();
                    }
                }


                return strOutput;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using MailManager.Recipient;
using MailManager.MailBox;
using System.Configuration;

namespace MailManager
{
    /// <summary>
    /// Queues outgoing mail in the database and, on a timer, sends pending mail and records each
    /// recipient's result.
    /// </summary>
    public class Server
    {
        public DataAccess dataAccess;
        protected OutBox outBox;
        public Composer composer;
        public Data privateData;

        /// <summary>
        /// List of Data which needs to process by the Server.
        /// Here list of Recipients.
        /// </summary>
        public List<Data> DataList { get; set; }

        /// <summary>
        /// Constructor which takes no input.
        /// Automatically Creates Server object.
        /// </summary>
        public Server()
        {
            // With this constructor privateData stays null, so SendToOutBox returns the
            // invalid-data message unless the public field is set first.
            Intialize();
        }

        /// <summary>
        /// Constructor which take Recipient Data as an input.
        /// </summary>
        /// <param name="data">Recipient Data</param>
        public Server(Data data)
        {
            // A null argument is ignored, which leaves the same state as the parameterless
            // constructor.
            if (data != null)
            {
                privateData = data;
            }
            // Intialize is virtual and runs from the constructor, so an override runs before the
            // derived class's constructor body.
            Intialize();
        }

        /// <summary>
        /// Initializes the required data fro Mail.
        /// </summary>
        protected virtual void Intialize()
        {
            //First Initialize the required classes
            dataAccess = new DataAccess();
            // Sending goes through the Smtp outbox, which also does the validation before anything
            // is queued.
            outBox = new Smtp();
            composer = new Composer();
        }

        /// <summary>
        /// Used to verify the Data and save into the Queue if it is valid.
        /// </summary>
        /// <returns>Success or Failure Message</returns>
        public string SendToOutBox()
        {
            //First, open the database connection
            dataAccess.OpenConnection();

            //store the recipient data to DataAccess object
            dataAccess.Data = privateData;
            // When the data or its Mail is null, nothing is saved, but the connection opened above
            // is still closed.
            if ((privateData != null) && (privateData.Mail != null))
            {
                if (string.IsNullOrEmpty(dataAccess.Data.Mail.From))
                {
                    // A missing sender falls back to the database default.
                    dataAccess.Data.Mail.From = dataAccess.DefaultValues("FROM");
                }

                // Stored recipients are fetched only when To, CC and BCC are all empty. If any one
                // list is supplied, the others stay empty and nothing is fetched. Inside this
                // block each inner check is therefore always true.
                if ((dataAccess.Data.Mail.To == null) || (dataAccess.Data.Mail.To.Count == 0))
                {
                    if ((dataAccess.Data.Mail.CC == null) || (dataAccess.Data.Mail.CC.Count == 0))
                    {
                        if ((dataAccess.Data.Mail.BCC == null) || (dataAccess.Data.Mail.BCC.Count == 0))
                        {
                            //Verifying wheather the Recipient To Data is available if not then fetch from Database.
                            if ((dataAccess.Data.Mail.To == null) || (dataAccess.Data.Mail.To.Count == 0))
                            {
                                //get the recipients from Database if not present.
                                dataAccess.Data.Mail.To = GetRecipients(Recipient.Type.TO);
                            }

                            //Verifying wheather the Recipient Cc Data is available if not then fetch from Database.
                            if ((dataAccess.Data.Mail.CC == null) || (dataAccess.Data.Mail.CC.Count == 0))
                            {
                                // The fetched list may still be empty, and validation decides
                                // whether that is acceptable.
                                dataAccess.Data.Mail.CC = GetRecipients(Recipient.Type.CC);
                            }

                            //Verifying wheather the Recipient Bcc Data is available if not then fetch from Database.
                            if ((dataAccess.Data.Mail.BCC == null) || (dataAccess.Data.Mail.BCC.Count == 0))
                            {
                                //get the recipients from Database if not present.
                                dataAccess.Data.Mail.BCC = GetRecipients(Recipient.Type.BCC);
                            }
                        }
                    }
                }

                //Verifying wheather the Mail Subject is available if not then fetch from Database.
                if (string.IsNullOrEmpty(dataAccess.Data.Mail.Subject))
                {
                    //get the Subject from Database if not present.
                    dataAccess.Data.Mail.Subject = dataAccess.DefaultValues("SUBJECT");
                }

                //Verifying wheather the Mail Body is available if not then fetch from Database.
                if (string.IsNullOrEmpty(dataAccess.Data.Mail.Body))
                {
                    //get the Body from Database if not present.
                    dataAccess.Data.Mail.Body = GetBody();
                }

                //Loads all the required value to OutBox and Validate.
                //Prepare to Save in DB with provided DataAccess Object.
                #region SAVING IN QUEUE

                //Store the mail details in outBox
                outBox.Mail = dataAccess.Data.Mail;

                //Validate the Mail object
                string validationStatus = ValidateMail();
                // An empty result means the mail is valid; any other text is returned to the
                // caller unchanged.
                if (!string.IsNullOrEmpty(validationStatus))
                {
                    //close the database connection
                    dataAccess.CloseConnection();

                    //Looks like some properties are missing. Return not valid
                    return validationStatus;
                }

                //Now Save it in Mail Tables
                if (dataAccess.SaveInQueue())
                {
                    //close the database connection
                    dataAccess.CloseConnection();

                    //Successfully saved
                    return "Mail saved in outbox.";
                }
                #endregion

                //close the database connection
                dataAccess.CloseConnection();

                //Data not valid
                return "Unable to save mail to outbox";
            }
            //close the database connection
            dataAccess.CloseConnection();

            //Unable to validate data
            return "Please pass the valid information to send mail.";
        }

        /// <summary>
        /// This method will be send Recipient.Type as an input and return List of Recipients
        /// as an output.
        /// </summary>
        /// <param name="type">Recipient.Type</param>
        /// <returns>List of Recipient</returns>
        public virtual List<Recipient.Data> GetRecipients(Recipient.Type type)
        {
            //Fetch From the database
            return dataAccess.GetRecipients(type);
        }

        /// <summary>
        /// Prepare the dynamic Body with the Template and Parameter that are available in
        /// database.
        /// </summary>
        /// <returns>Constructed Body</returns>
        public virtual string GetBody()
        {
            //Check wheather the composer has the Template if not available gets from DataBase.
            if (composer.template == null)
            {
                //Get Template from database
                composer.template = dataAccess.GetBodyTemplate();
            }

            //Check wheather the composer has the Parameter if not available gets from DataBase.
            if (composer.parameter == null)
            {
                //Get Parameter from database
                composer.parameter = dataAccess.GetBodyParameter();
            }

            //Check wheather the composer has the DataTale if not available gets from DataBase.
            if (composer.dataTable == null)
            {
                //Get Data From Database
                composer.dataTable = dataAccess.GetDataTableToCompose();
            }

            //Compose the Body and Return the same
            return composer.Compose();
        }

        /// <summary>
        /// Validate the Data to be send through outBox object.
        /// If any missing parameter then it will return message 
        /// or Success.
        /// </summary>
        /// <returns></returns>
        private string ValidateMail()
        {
            //Check required information to send a mail
            return outBox.Validate();
        }

        /// <summary>
        /// Process the Mail Queue for the given status and update the
        /// status of every Recipient.
        /// </summary>
        /// <returns>Always FALSE once the Queue has been processed</returns>
        public bool Process(string status)
        {
            // Any exception stops the remaining mails in the batch. Status updates already written
            // for earlier recipients stay in place.
            try
            {
                //open the database connection
                dataAccess.OpenConnection();

                // The same outbox is reused, and its Mail is replaced for each queued item.
                List<Mail> mail_data = dataAccess.CheckQueue(status);
                
                Server.WriteToLogFile("List of PENDING mails recieved : " + mail_data.Count.ToString());
                
                // A mail counts as successful only when all of its recipients succeeded.
                int successfulMailCount = 0;

                foreach (Mail data in mail_data)
                {
                    //Store in Outbox
                    outBox.Mail = data;

                    //Send Mail and get the List of Recipients to process
                    List<Recipient.Data> recipients = outBox.Send();

                    //Update the records into Recipients.

                    //Initialize to store the Successfull attempt
                    int successfulAttemptCount = 0;
                    foreach (Recipient.Data recipient in recipients)
                    {
                        //Initialize to verify the Status
                        string status_val = string.Empty;

                        // A null or empty failure reason is treated as a successful delivery.
                        if (string.IsNullOrEmpty(recipient.FailedReason))
                        {
                            status_val = Status.SUCCESS.ToString();

                            //Since this is successful attempt.
                            successfulAttemptCount += 1;
                        }
                        else
                        {
                            status_val = Status.FAILED.ToString();
                        }

                        // Each recipient is updated on its own, so one mail can end with a mix of
                        // SUCCESS and FAILED rows.
                        dataAccess.UpdateMailStatus(recipient.Id, recipient.FailedReason, status_val);

                    }
                    // A mail with no recipients also counts here, because 0 equals 0.
                    if (recipients.Count == successfulAttemptCount)
                    {
                        //Since this is successful attempt.
                        successfulMailCount += 1;
                    }
                }

                //INFORM THE SERVER ABOUT TOTAL SUCCESSFUL ATTEMPTS
                if (mail_data.Count > 0)
                {
                    Server.WriteToLogFile("Successfully sent " + successfulMailCount.ToString()
                                                + " out of " + mail_data.Count.ToString() + " mails");
                    // Example: 3 sent out of 4 logs the summary and this hint.
                    if (successfulMailCount != mail_data.Count)
                    {
                        Server.WriteToLogFile("Please check the Mail Recipient table to verify failure reason.");
                    }
                }
            }
            catch (Exception ex)
            {
                Server.WriteToLogFile("Exception Process Method");
                Server.WriteToLogFile(ex.Message);
                return false;
            }
            finally
            {
                //close the database connection
                dataAccess.CloseConnection();
            }
            // Process always returns false, and the timer assigns that result to isProcessing.
            // Returning true would keep every later tick skipped.
            return false;
        }

        /// <summary>
        /// Fetch the List of Mails for the given queue status
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public List<Mail> GetQueueStatus(string status)
        {
            // There is no catch, so a failed query propagates to the caller after the connection
            // is closed, and this empty list is not returned.
            List<Mail> result = new List<Mail>();
            try
            {
                //open the database connection
                dataAccess.OpenConnection();

                result = dataAccess.CheckQueue(status);
            }
            finally
            {
                //close the database connection
                dataAccess.CloseConnection();
            }
            // The list is empty when no mail has the given status.
            return result;
        }

        /// <summary>
        /// Fetch the Mails which has number of failed attempt reached its maximum.
        /// </summary>
        /// <returns>List of Mails to be notified</returns>
        public List<Mail> GetFailureReport()
        {
            //Every Recipient has one attempt, so a FAILED one has reached its maximum.
            List<Mail> toNotify = GetQueueStatus(Status.FAILED.ToString());
            // The result is the whole FAILED queue, with no separate attempt counter.
            return toNotify;
        }

        /// <summary>
        /// Will start the Interval Timer to Check Mail Queue and proceeds for sending Mail.
        /// </summary>
        public void Start()
        {
            //Read the time interval
            int loopTime = Convert.ToInt32(ConfigurationManager.AppSettings["LoopTime"].ToString());

            // The setting is read outside the try block, so a missing or non-numeric LoopTime
            // throws to the caller before any timer exists.
            WriteToLogFile("Loop Time : " + loopTime.ToString());

            try
            {
                WriteToLogFile("Creating Timer");
                // The value is in minutes. Example: LoopTime 5 runs every 5 minutes after a first
                // run 5 seconds after Start.
                TimeSpan interval = new TimeSpan(0, loopTime, 0); //Process every "configured time"
                TimeSpan initialInterval = new TimeSpan(0, 0, 5);
                // The timer is kept in a field so it stays referenced and keeps firing.
                IntervalTimer = new Timer(IntervalTimer_Elapsed, null, initialInterval, interval);
                WriteToLogFile("Timer Created");
            }
            catch (Exception ex)
            {
                WriteToLogFile("Exception while creating a Timer");
                WriteToLogFile(ex.Message);
            }
        }

        /// <summary>
        /// Timer Method which will process the Queue Status after a given interval time.
        /// </summary>
        /// <param name="state"></param>
        private void IntervalTimer_Elapsed(object state)
        {
            try
            {
                WriteToLogFile(Environment.NewLine + System.DateTime.Now.ToLongTimeString() + " " +
                                                            System.DateTime.Now.ToLongDateString());
                FormatToLogFile();

                // This skips a tick while the previous pass is still running, so that a slow batch
                // cannot start a second one.
                if (isProcessing == false)
                {
                    isProcessing = true;

                    WriteToLogFile("Process Started");

                    // The flag is cleared through Process's return value, which is always false.
                    isProcessing = Process(Status.PENDING.ToString());
                }
                else
                {
                    Server.WriteToLogFile("Still the last process is running.");
                    FormatToLogFile();
                }
            }
            catch (Exception ex)
            {
                WriteToLogFile("Exception while creating a Timer");
                WriteToLogFile(ex.Message);
            }
            finally
            {
                // This is logged on every tick, including skipped ones.
                WriteToLogFile("Process Completed");
                FormatToLogFile();
            }
        }

        private Timer IntervalTimer;

        private bool isProcessing;

        /// <summary>
        /// writes data to new line in the file created for the day
        /// </summary>
        /// <param name="Message"></param>
        /// 
        public static void WriteToLogFile(string Message)
        {
            //create log file
            StreamWriter objStreamWriter = CreateFile();
            // Every call opens, writes and closes the day's file. The leading newline separates
            // the message from the dash line left by FormatToLogFile.
            objStreamWriter.WriteLine(Environment.NewLine + Message);
            objStreamWriter.Flush();
            objStreamWriter.Close();
        }

        /// <summary>
        /// A Formatting method for Log file.
        /// </summary>
        public static void FormatToLogFile()
        {
            //create log file
            StreamWriter objStreamWriter = CreateFile();
            // This writes a 100-dash separator without a trailing newline.
            for (int i = 0; i < 100; i++)
            {
                objStreamWriter.Write("-");
            }
            objStreamWriter.Flush();
            objStreamWriter.Close();
        }

        /// <summary>
        /// Log file creation
        /// </summary>
        /// <returns>StreamWriter</returns>
        public static StreamWriter CreateFile()
        {
            /* function creates a text file for a particular date or appends to the existing file  */

            //define a name for the log file
            string sFileName = "MailManagerLog" + DateTime.Now.ToString(@"ddMMyyyy");

            //get the log file path
            string sFilePath = ConfigurationManager.AppSettings["LogFile"].ToString() + sFileName + ".txt";

            // This collapses doubled backslashes. The LogFile setting must end with a separator,
            // because the file name is appended directly to it.
            sFilePath = sFilePath.Replace(@"\\", @"\");

            // The file name changes daily in ddMMyyyy form, so each day's messages go to their own
            // file.
            if (!File.Exists(sFilePath))
            {
                //create a new file. if it doesn't already exists
                return File.CreateText(sFilePath);
            }
            //append mode
            return File.AppendText(sFilePath);
        }

    }
}

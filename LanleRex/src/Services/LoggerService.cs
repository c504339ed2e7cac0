/*
 * Writes timestamped messages to one text file per day and can mail that file. The constructor
 * makes a logs folder under the app data directory on Android or the current directory elsewhere.
 * GetLogsPath names today's file and, when that file doesn't exist yet, deletes every .txt file in
 * the folder first, so only the current day's log stays. SandLogsToEmail reads SMTP settings from
 * the first Config row, attaches today's file, sends it over STARTTLS and then deletes all logs.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Maui.Devices;
using MimeKit;
using LanleRex.Database;
using LanleRex.Services.Interfaces;
using LanleRex.Utils;

namespace LanleRex.Services
{
    public class LoggerService : ILogger
    {
        private readonly ApplicationContext applicationContext;

        public LoggerService(ApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;

            var platformFolder = Path.Combine(GetPlatformDirectory(), "logs");

            if (!Directory.Exists(platformFolder))
                Directory.CreateDirectory(platformFolder);
        }

        public async Task WriteLogAsync(string message)
        {
            var file = GetLogsPath();
            // At 14:05:09 the message "saved" becomes "[14:05:09] saved " followed by two
            // newlines.
            var text = $"[{DateTime.Now:HH:mm:ss}] {message} \n\n";

            await File.AppendAllTextAsync(file, text);
        }

        public bool SandLogsToEmail()
        {
            try
            {
                // With no Config row nothing is sent and the result is false; any exception while
                // building, connecting or sending also yields false.
                var config = applicationContext.Config.FirstOrDefault();

                if (config != null)
                {
                    var file = GetLogsPath();

                    var message = new MimeMessage();

                    message.From.Add(new MailboxAddress("ElleVex", config.EmailFrom));
                    message.To.Add(new MailboxAddress(DeviceHandler.GetUserName(), config.EmailTo));
                    message.Subject = "Log report";

                    var builder = new BodyBuilder();
                    if (File.Exists(file))
                        builder.Attachments.Add(file);
                    else builder.TextBody += "\n\n(No log file found)";

                    message.Body = builder.ToMessageBody();

                    using (var client = new SmtpClient())
                    {
                        client.Connect(config.EmailHost, config.EmailHostPort, SecureSocketOptions.StartTls);
                        client.Authenticate(config.EmailFrom, config.EmailFromPassword);
                        client.Send(message);

                        client.Disconnect(true);
                    }

                    var platformFolder = Path.Combine(GetPlatformDirectory(), "logs");

                    // Clearing runs only after Send returns, so a failed send leaves the log files
                    // in place.
                    ClearOldLogs(platformFolder);

                    return true;
                }
                else return false;
            }
            catch
            {
                return false;
            }
        }

        private string GetLogsPath()
        {
            var platformFolder = Path.Combine(GetPlatformDirectory(), "logs");

            var logName = $"{DateTime.Now:yyyy-MM-dd}.txt";

            var file = Path.Combine(platformFolder, logName);

            // On the first call of a new day the file is missing, so earlier days' files are
            // removed before AppendAllTextAsync creates today's.
            if (!File.Exists(file))
                ClearOldLogs(platformFolder);

            return file;
        }

        private string GetPlatformDirectory()
        {
            if (DeviceInfo.Current.Platform == DevicePlatform.Android)
                return Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
            else
                return Environment.CurrentDirectory;
        }

        /// <summary>
        /// Deletes every .txt file in the folder, whatever its date.
        /// </summary>
        private void ClearOldLogs(string logDirectory)
        {
            foreach (var file in Directory.GetFiles(logDirectory, "*.txt"))
                File.Delete(file);
        }
    }
}

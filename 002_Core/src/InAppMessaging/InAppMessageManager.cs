/*
 * Keeps in-app messages from the server in a queue held in memory and mirrored to a JSON file, and
 * decides which one to show next. SetupManager binds the application objects and loads the file.
 * QueueMessages adds new messages. GetMessage drops handled or expired entries and returns the
 * oldest message that fits this platform, version and login state. MarkMessageRead and
 * MarkMessageActionTaken report to ActionManager and record the id. Each change writes the whole
 * store back through Save, under QueueLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APICommon.Common;
using Core.ActionTracking;
using log4net;
using Newtonsoft.Json;

namespace Core.InAppMessaging
{
    /// <summary>
    /// Keeps the in-app messages the server piggybacks on the profile update, hands out the next
    /// one to show and records reads and actions taken (as actions for the server, and locally so
    /// a handled message is not shown again). The queue is kept in inappmessages.json in the
    /// configuration folder.
    /// </summary>
    public static class InAppMessageManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string StorageName = "inappmessages.json";

        private static readonly object QueueLock = new object();

        private static ApplicationLogic _appLogic;
        private static DataAccessManager _dataAccessManager;
        /// <summary>
        /// Starts empty, so calls made before SetupManager work on an empty queue; SetupManager
        /// replaces it with the stored one.
        /// </summary>
        private static InAppMessageStore _store = new InAppMessageStore();

        /// <summary>
        /// Messages waiting to be shown and the ids of messages already handled.
        /// </summary>
        public class InAppMessageStore
        {
            public List<InAppMessage> Queue { get; set; } = new List<InAppMessage>();

            /// <summary>
            /// Ids stay here after GetMessage removes their messages from Queue, so QueueMessages
            /// still skips a handled message when the server sends it again.
            /// </summary>
            public List<string> ReadMessageIds { get; set; } = new List<string>();

            public List<string> ActionTakenMessageIds { get; set; } = new List<string>();
        }

        private static string StoragePath
        {
            get { return Path.Combine(ConfigurationHelper.sConfigurationPath, StorageName); }
        }

        public static void SetupManager(ApplicationLogic appLogic, DataAccessManager dataAccessManager)
        {
            _appLogic = appLogic;
            _dataAccessManager = dataAccessManager;
            lock (QueueLock)
            {
                _store = Load();
            }
        }

        /// <summary>
        /// Adds the server's messages to the queue, skipping ones already queued or already handled.
        /// </summary>
        public static void QueueMessages(List<InAppMessage> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return;
            }

            lock (QueueLock)
            {
                // The count is compared afterwards so the file is written only when at least one
                // message was added.
                var queuedBefore = _store.Queue.Count;
                foreach (var message in messages)
                {
                    if (message == null || string.IsNullOrEmpty(message.MessageID))
                    {
                        continue;
                    }
                    // Duplicates inside one incoming list are skipped too, since the first copy is
                    // already in Queue when the second is checked.
                    if (_store.Queue.Any(m => m.MessageID == message.MessageID) || IsHandled(message))
                    {
                        continue;
                    }
                    LogWriter.Debug("Queueing in-app message [" + message.MessageID + "]");
                    _store.Queue.Add(message);
                }
                if (_store.Queue.Count != queuedBefore)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// The oldest queued message meant for this platform, version and user that has not expired
        /// or been handled; null when there is none.
        /// </summary>
        public static InAppMessage GetMessage()
        {
            lock (QueueLock)
            {
                // Handled messages are pruned here rather than when marked, so a message marked
                // read stays queued until the next call.
                var expired = _store.Queue.Where(m => IsHandled(m) || IsExpired(m)).ToList();
                if (expired.Count > 0)
                {
                    foreach (var message in expired)
                    {
                        _store.Queue.Remove(message);
                    }
                    Save();
                }

                // Messages that don't fit now, such as ones for the other login state, stay queued
                // and can be returned by a later call.
                return _store.Queue.OrderBy(m => m.Created).FirstOrDefault(IsForThisApp);
            }
        }

        public static void MarkMessageRead(string messageId)
        {
            // FindQueuedMessage takes and releases the lock itself, so ActionManager is called
            // outside the lock. A message already pruned by GetMessage can't be marked; the call
            // only logs a warning.
            var message = FindQueuedMessage(messageId);
            if (message == null)
            {
                LogWriter.Warn("In-app message [" + messageId + "] marked read but not queued");
                return;
            }

            ActionManager.SaveInAppMessageReadAction(message);
            lock (QueueLock)
            {
                if (!_store.ReadMessageIds.Contains(messageId))
                {
                    _store.ReadMessageIds.Add(messageId);
                }
                // Saves even when the id was already recorded.
                Save();
            }
        }

        public static void MarkMessageActionTaken(string messageId, string actionTaken)
        {
            var message = FindQueuedMessage(messageId);
            if (message == null)
            {
                LogWriter.Warn("In-app message [" + messageId + "] action taken but not queued");
                return;
            }

            ActionManager.SaveInAppMessageActionTaken(message, actionTaken);
            lock (QueueLock)
            {
                if (!_store.ActionTakenMessageIds.Contains(messageId))
                {
                    _store.ActionTakenMessageIds.Add(messageId);
                }
                // As in MarkMessageRead, this saves even when the id was already present.
                Save();
            }
        }

        private static InAppMessage FindQueuedMessage(string messageId)
        {
            lock (QueueLock)
            {
                return _store.Queue.FirstOrDefault(m => m.MessageID == messageId);
            }
        }

        /// <summary>
        /// A message is handled once read (for SeenOrViewed) or once an action was taken on it.
        /// </summary>
        private static bool IsHandled(InAppMessage message)
        {
            // An action taken hides any message. A read hides only SeenOrViewed messages, so an
            // ExpiryDate message that was read can still be returned until its date passes.
            if (_store.ActionTakenMessageIds.Contains(message.MessageID))
            {
                return true;
            }
            return message.ExpirationCriteria == ExpirationCriterias.SeenOrViewed && _store.ReadMessageIds.Contains(message.MessageID);
        }

        private static bool IsExpired(InAppMessage message)
        {
            // An unset date (DateTime.MinValue) means the message never expires by date; the date
            // is compared with local time.
            return message.ExpirationCriteria == ExpirationCriterias.ExpiryDate
                   && message.ExpiryDate != DateTime.MinValue
                   && message.ExpiryDate < DateTime.Now;
        }

        private static bool IsForThisApp(InAppMessage message)
        {
            if (message.TargetPlatforms != TargetPlatforms.AllPlatforms && message.TargetPlatforms != CurrentPlatform())
            {
                return false;
            }

            if (!string.IsNullOrEmpty(message.TargetVersion)
                && !ApplicationLogic.GetCodeVersion().ToString().StartsWith(message.TargetVersion, StringComparison.Ordinal))
            {
                return false;
            }

            // Any other display criteria shows the message whatever the login state.
            switch (message.DisplayCriteria)
            {
                case DisplayCriterias.LoggedIn:
                    return SollavanApiLoginManager.IsLoggedIn;
                case DisplayCriterias.NotLoggedIn:
                    return !SollavanApiLoginManager.IsLoggedIn;
                default:
                    return true;
            }
        }

        private static TargetPlatforms CurrentPlatform()
        {
            // Without app logic or settings, or with an identifier that doesn't start with "MAC"
            // in any case, the platform counts as Windows.
            var platform = _appLogic != null && _appLogic.EnvironmentSettings != null ? _appLogic.EnvironmentSettings.PlatformIdentifier : null;
            if (platform != null && platform.StartsWith("MAC", StringComparison.OrdinalIgnoreCase))
            {
                return TargetPlatforms.Mac;
            }
            return TargetPlatforms.Windows;
        }

        private static InAppMessageStore Load()
        {
            try
            {
                if (File.Exists(StoragePath))
                {
                    // A file holding "null" deserializes to null and yields an empty store. An
                    // unreadable file is logged and also yields an empty store, which the next
                    // Save writes over it.
                    return JsonConvert.DeserializeObject<InAppMessageStore>(File.ReadAllText(StoragePath)) ?? new InAppMessageStore();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed loading in-app messages [" + StoragePath + "]", ex);
            }
            return new InAppMessageStore();
        }

        private static void Save()
        {
            try
            {
                // The whole store is rewritten each time. On failure the change stays in memory
                // only and is gone after a restart.
                File.WriteAllText(StoragePath, JsonConvert.SerializeObject(_store));
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed saving in-app messages [" + StoragePath + "]", ex);
            }
        }
    }
}

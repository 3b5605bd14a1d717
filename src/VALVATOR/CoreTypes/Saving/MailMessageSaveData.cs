/*
 * Saved content of one mail message: sender, subject, body and whether it is encrypted.
 */
using System;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class MailMessageSaveData {
        public string sender;
        public string subject;
        public string body;
        public bool encrypted;
    }
}

/*
 * Saved mailbox, kept as a list of saved messages in stored order.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class MailSaveData {
        public List<MailMessageSaveData> messages = new();
    }
}

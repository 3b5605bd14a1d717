using System;

namespace VALVATOR.CoreTypes
{
	/// <summary>
	/// One message in the ship's mailbox (element of SyncListMail, payload of MailMessagesChangedSignal).
	/// The waveform that decrypts it follows from its id, so every station sees the same target.
	/// </summary>
	[Serializable]
	public partial struct MailMessage
	{
		public int messageId;
		public bool encrypted;
		public string sender;
		public string subject;
		public string body;

		/// <summary>
		/// Keep messageId unchanged when copying, since it fixes the decryption target.
		/// </summary>
		public MailMessage(int messageId, bool encrypted, string sender, string subject, string body)
		{
			this.messageId = messageId;
			this.encrypted = encrypted;
			this.sender = sender;
			this.subject = subject;
			this.body = body;
		}

		public int MessageId => messageId;
		public bool Encrypted => encrypted;
		public string Sender => sender;
		public string Subject => subject;
		public string Body => body;

		// Decryption target on the 0..10 wavelength / amplitude sliders.
		public int EncryptionWavelength => new Random(messageId).Next(0, 11);
		/// <summary>
		/// Seeded with id + 1 so amplitude comes from a different sequence than wavelength.
		/// </summary>
		public int EncryptionAmplitude => new Random(messageId + 1).Next(0, 11);

		/// <summary>
		/// Returns a changed copy; the struct it was called on keeps its value.
		/// </summary>
		public MailMessage WithEncrypted(bool value)
		{
			return new MailMessage(messageId, value, sender, subject, body);
		}
	}
}

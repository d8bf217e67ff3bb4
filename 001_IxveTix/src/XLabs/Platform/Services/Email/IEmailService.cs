/*
 * Email composer contract: CanSend reports whether sending is available. ShowDraft opens a draft
 * for one recipient, or for to, cc and bcc arrays, with optional attachments.
 */
using System.Collections.Generic;

namespace XLabs.Platform.Services.Email
{
	public interface IEmailService
	{
		bool CanSend { get; }
		void ShowDraft(string subject, string body, bool html, string to, IEnumerable<string> attachments = null);
		void ShowDraft(string subject, string body, bool html, string[] to, string[] cc, string[] bcc, IEnumerable<string> attachments = null);
	}
}

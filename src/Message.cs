/*
 * A stored mail message with raw header lines and a body, plus helpers that extract the subject
 * and a display form of the recipient.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mailias.UI.Web
{
	public class Message
	{
	    public string Id { get; set; }
	    
		public string From { get; set; }
	    
		public string To { get; set; }
	    
		public List<string> Headers { get; set; }
	    
		public string Body { get; set; }
	    
		public DateTime CreatedOn { get; set; }
		
		public bool FlaggedToBeDeleted { get; set; }
		
	    /// <summary>
	    /// This method is for convienience.
	    /// </summary>
	    /// <returns></returns>
	    public string GetSubject()
	    {
	        if (Headers != null)
	        {
	            // Case-insensitive prefix match on the first "subject:" line, so "Subject: Hi"
	            // yields "Hi"; with no such header the method returns null.
	            var subject = Headers.FirstOrDefault(h => h.ToLower().StartsWith("subject:"));
	            if (!string.IsNullOrEmpty(subject))
	            {
	                return subject.Substring(subject.IndexOf(":") + 1).Trim();
	            }
	        }
	        
	        return null;
	    }
	    
		/// <summary>
		/// needed to strip brackets when displaying email address
		/// </summary>
		/// <returns>email address without angle brackets</returns>
		public string GetToForDisplay()
		{
			return To.Trim("< >".ToCharArray());
		}

		public Message()
		{
			this.Headers = new List<string>();
			// Local construction time, used for newest-first ordering in listings.
			this.CreatedOn = DateTime.Now;
			this.FlaggedToBeDeleted = false;
		}
	}
}

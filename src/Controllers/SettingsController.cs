/*
 * Returns the SMTP listener's address and port as plain strings, both read from the
 * MailiasSmtpServer configuration section.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;

namespace Mailias.UI.Web.Controllers
{
    public class SettingsController : Controller
    {
        public string SMTPListenAddress()
        {
            // Marks the response publicly cacheable for 14 days, so a changed config value can
            // keep being served from cache until then.
            HttpContext.Response.Cache.SetCacheability(HttpCacheability.Public);
            HttpContext.Response.Cache.SetExpires(DateTime.Now.AddDays(14));

            var settings = (NameValueCollection)ConfigurationManager.GetSection("MailiasSmtpServer");
            return settings["address"].ToString();
        }

        public string SMTPListenPort()
        {
            HttpContext.Response.Cache.SetCacheability(HttpCacheability.Public);
            HttpContext.Response.Cache.SetExpires(DateTime.Now.AddDays(14));

            var settings = (NameValueCollection)ConfigurationManager.GetSection("MailiasSmtpServer");
            // Returns the port as the raw config text, without parsing it as a number.
            return settings["port"].ToString();

        }


    }
}

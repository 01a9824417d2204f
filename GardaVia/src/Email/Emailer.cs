using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GardaVia.Configuration;
using GardaVia.Email.Abstractions;
using GardaVia.Email.Exceptions;
using GardaVia.Email.Models;
using Microsoft.Extensions.Logging;

namespace GardaVia.Email
{
  public class Emailer : IEmailer, IDisposable
  {
    public Emailer(ILogger<Emailer> log)
    {
      _Log          = log;
      _smtpClient   = new SmtpWrapper();
    }

    /// <summary>
    /// An injected wrapper is still disposed by Dispose, so the caller hands over its ownership.
    /// </summary>
    public Emailer(ILogger<Emailer> log, ISmtpWrapper smtpWrapper)
    {
      _Log          = log;
      _smtpClient   = smtpWrapper;
    }

    public Emailer(ILogger<Emailer> log, EmailJsonConfig config)
      : this(log)
    {
      Initialize(config);
    }

    public Emailer(ILogger<Emailer> log, ISmtpWrapper smtpWrapper, EmailJsonConfig config)
      : this(log, smtpWrapper)
    {
      Initialize(config);
    }

    /// <summary>
    /// Config is replaced on every call, but the SMTP client is set up only on the first. Later
    /// calls change sender, subject and recipients, but not server settings.
    /// </summary>
    public void Initialize(EmailJsonConfig config)
    {
      _Config = config;

      if (_isInitialized)
      {
        return;
      }

      // The password is decrypted only when a username is set. Without one, the client gets an
      // empty password.
      _smtpClient.Initialize(config.ServerName, config.Port, config.UseSSL, config.Username,
        string.IsNullOrEmpty(config.Username) ? string.Empty : StringCipher.TryToDecrypt(config.Password));

      _isInitialized = true;
    }

    /// <summary>
    /// Check if an email address uses a valid format.
    /// </summary>
    /// <param name="address">the email address to test</param>
    /// <returns>true if address is valid, otherwise false.</returns>
    public bool TestEmailAddress(string address)
    {
      // Surrounding whitespace is ignored and case does not matter. A null address throws
      // NullReferenceException.
      return Regex.IsMatch(address.Trim(), _ValidEmailAddress, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Pre-validates the default and override email addresses to prevent an unhandled exception from sending an email with no To, CC, or BCC addresses.
    /// </summary>
    /// <param name="subject">Override subject is provided or uses default from Config file.</param>
    /// <param name="body">Email body</param>
    /// <param name="options">Additional email options defined by caller.</param>
    /// <param name="images">Optional list of embeded images.</param>
    public async Task<MailMessage> CreateMailMessage(string subject, string body, EmailOptions options, List<EmailImage> images = null)
    {
      if (string.IsNullOrEmpty(subject))
      {
        subject = _Config.Subject ?? string.Empty;
      }

      // The sender is checked before any message object is created.
      if (!TestEmailAddress(_Config.FromAddress))
      {
        throw new InvalidFromAddressException(_Config.FromAddress);
      }

      var msg = new MailMessage
      {
        From = new MailAddress(_Config.FromAddress),
        Subject = subject,
        Body = body,
        IsBodyHtml = options.IsHtml
      };

      if (images?.Any() ?? false)
      {
        // NOTE NOTE NOTE: We need to create an html alternate view that we can embed the images in the html as linked resources.
        //                  The email body is already converted to html so we'll just need to create an AlternateViewFromString
        //                  and insert the LinkedResources into it.

        var alternateView = AlternateView.CreateAlternateViewFromString(body, null, System.Net.Mime.MediaTypeNames.Text.Html);

        // Each image is copied into its own MemoryStream, so disposing the message releases the
        // copy and not the caller's stream. ContentId is the image Name, which the HTML body
        // refers to as cid:Name.
        foreach (var img in images)
        {
          img.ImageStream.Position = 0;  // Reset stream pos!!
          var newImg = new MemoryStream();
          await img.ImageStream.CopyToAsync(newImg);
          newImg.Position = 0;  // Reset stream pos!!

          var resource    = new LinkedResource(newImg, img.MimeType);
          resource.ContentId = img.Name;

          alternateView.LinkedResources.Add(resource);
        }

        msg.AlternateViews.Add(alternateView);
      }

      if (options.Attachments.Any())
      {
        foreach (var attachment in options.Attachments)
        {
          // From here on the message owns the attachments, and disposing it after sending disposes
          // them too.
          msg.Attachments.Add(attachment);
        }
      }

      #region Add recipients 

      // Add Default Email Address(es) -- Pre-Validate -- Ignore Duplicates
      var invalidAddresses = new List<string>();
      var toAddresses = new List<string>();
      if (string.IsNullOrEmpty(_Config.Recipients))
      {
        // Writes back to the shared config, so later calls see an empty string instead of null.
        _Config.Recipients = string.Empty;
      }

      if (options.IncludeDefaultRecipients)
      {
        toAddresses.AddRange(_Config.Recipients.Split(new[] { ",", ";", "|" }, StringSplitOptions.RemoveEmptyEntries));
      }

      foreach (var to in options.To)
        toAddresses.AddRange(to.Split(new[] { ",", ";", "|" }, StringSplitOptions.RemoveEmptyEntries));

      toAddresses = toAddresses.Distinct(StringComparer.Create(CultureInfo.CurrentCulture, true)).ToList();

      foreach (string toAddr in toAddresses)
      {
        if (TestEmailAddress(toAddr))
          msg.To.Add(toAddr);
        else
          invalidAddresses.Add(toAddr);
      }

      foreach (string ccAddr in options.CC)
      {
        if (TestEmailAddress(ccAddr))
          msg.CC.Add(ccAddr);
        else
          invalidAddresses.Add(ccAddr);
      }

      foreach (string bccAddr in options.BCC)
      {
        if (TestEmailAddress(bccAddr))
          msg.Bcc.Add(bccAddr);
        else
          invalidAddresses.Add(bccAddr);
      }

      // Invalid addresses are only logged, and sending goes on with the valid ones.
      if (invalidAddresses.Count > 0)
        _Log.LogError("InvalidEmailAddress:: Could not send email to these addresses " + string.Join(";", invalidAddresses));
      #endregion

      // Throws only when no list holds a single valid address.
      if (!msg.To.Any() && !msg.CC.Any() && !msg.Bcc.Any())
      {
        throw new NoValidEmailAddressException();
      }
      return msg;
    }

    /// <summary>
    /// Sends an email message asynchronously using SmtpWrapper class.
    /// </summary>
    /// <param name="subject">Provide default or override subject line.</param>
    /// <param name="body">html or plain-text.</param>
    /// <param name="options">Email in/out options.</param>
    /// <param name="images">Optional list of embeded images.</param>
    /// <returns>Task object (void)</returns>
    public async Task SendAsync(string subject, string body, EmailOptions options, List<EmailImage> images = null)
    {
      MailMessage msg = null;
      try
      {
        msg = await CreateMailMessage(subject, body, options, images);
        await _smtpClient.SendMailAsync(msg).ConfigureAwait(false);
      }
      finally
      {
        // Runs even when sending fails. msg stays null if creation threw.
        msg?.Dispose();
      }
    }

    #region IDisposable Support
    private bool _DisposedValue;

    protected virtual void Dispose(bool disposing)
    {
      if (!_DisposedValue)
      {
        if (disposing)
        {
          _smtpClient?.Dispose();
        }
        _DisposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion

    #region private 

    private readonly ILogger<Emailer>     _Log;
    private readonly ISmtpWrapper         _smtpClient;
    private          EmailJsonConfig      _Config;
    private          bool                 _isInitialized;
    /// <summary>
    /// Must match the whole string. The domain needs at least one dot, so user@localhost fails.
    /// </summary>
    private          string               _ValidEmailAddress = @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z";    
    #endregion
  }
}

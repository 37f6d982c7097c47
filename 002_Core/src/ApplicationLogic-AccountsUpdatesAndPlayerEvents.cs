/*
 * Links the application to email, Facebook, Spotify and Apple Id accounts and uses whichever one
 * is connected to log into the app's server API. It also holds the logging level switch, the
 * update check and the media player event handlers. The connect methods only raise UI events
 * carrying a dialog spec. The page data that comes back is handled by LoginToFacebook or the
 * Process*AuthorisationResult methods, which set up the account manager and then call one of the
 * DoSollavanLoginUsing* methods. Those methods write the returned profile into _appSettings and
 * share one failure timestamp that throttles every later login attempt. Whenever an account is
 * dropped or a server login fails, ClearSollavanLoginIfNoLongerConnectedToThirdParty resets
 * ProfileId to -1 once no account is left linked.
 */
using System;
using APICommon.ThirdPartyAPI;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using HtmlAgilityPack;

using System.Timers;

using Core.MediaPlayer;
using System.IO;
using Core.WebDialog;
using APICommon.Common;
using Core.Notifications;
using System.Linq;
using Core.ThirdPartyAPI;

namespace Core
{
  public partial class ApplicationLogic
  {
    #region Facebook Control
    public string GetFacebookSollavanFanPageUrl()
    {
      // Delegates to the Facebook manager; the other URL getters below just return values held by
      // this class.
      return _facebookManager.GetFanpageUrl();
    }
   
    public string GetSupportPageUrl()
    {
      return SupportPageURL;
    }

    public string GetPrivacyPolicyPageUrl()
    {
      return PrivacyPolicyPageURL;
    }

    public string GetTermsAndConditionsPageUrl()
    {
      return TermsAndConditionsPageURL;
    }

    public string GetEULAPageUrl()
    {
      return EULAPageURL;
    }

    public bool URLIsFacebookCancelLoginUrl(string url)
    {
      // The decision is made entirely by the Facebook manager; this method only forwards the URL.
      return _facebookManager.URLIsFacebookCancelLoginUrl(url);
    }
    #endregion
    
    /// <summary>
    /// Tries each connected account in a fixed order (email, Facebook, Spotify, then Apple Id) and
    /// stops at the first server login that succeeds. Each IsConnectedTo* check is passed false, so
    /// the check itself never starts a second login. All four attempts share the failure throttle:
    /// once the email login fails and stamps _lastApiLoginFailTime, the later attempts see an
    /// elapsed time near zero and return false without calling the server, given a non-negative
    /// threshold.
    /// </summary>
    private bool DoSollavanLoginUsingAnyThirdPartyAPI()
    {
      //Try conventional email login first
      var loggedIn = false;
      if (!loggedIn && IsConnectedToEmailAccount(false))
      {
        loggedIn = DoSollavanLoginUsingEmail(_appSettings.EmailAddress); 
      }

      if (!loggedIn && IsConnectedToFacebook(false))
      {
        loggedIn = DoSollavanLoginUsingThirdPartyAPI(_facebookManager);
      }

      if (!loggedIn && IsConnectedToSpotify(false))
      {
        loggedIn = DoSollavanLoginUsingThirdPartyAPI(_spotifyManager);
      }

      if (!loggedIn && IsConnectedToAppleId(false))
      {
        loggedIn = DoSollavanLoginUsingThirdPartyAPI(_appleIdManager);
      }
      return loggedIn;
    }

    /// <summary>
    /// Logs into the Sollavan API with the identity of an already connected third-party account.
    /// Returns true only when the server hands back a profile id of zero or more. A failure records
    /// the time so later attempts are throttled.
    /// </summary>
    private bool DoSollavanLoginUsingThirdPartyAPI(IThirdPartyAPILoginManager apiManager)
    {
      LogWriter.Debug("Attempting Login to SollavanAPI using " + apiManager.ApiName);
      // Example: with a threshold of 30 and a last failure 12 seconds ago, 12 <= 30, so the method
      // returns false without contacting the server. At 31 seconds it goes ahead.
      var secondsSinceLastLoginFail = (DateTime.Now - _lastApiLoginFailTime).TotalSeconds;
      if(secondsSinceLastLoginFail <= FailedApiLoginThrottleThresholdSeconds)
      {
        LogWriter.Debug(string.Format("Not attempting login as seconds since last failed login [{0}] not outside FailedApiLoginThrottleThresholdSeconds[{1}]",
          secondsSinceLastLoginFail,
          FailedApiLoginThrottleThresholdSeconds));
        return false;
      }
      
      //Try third-party API login
      if (apiManager.IsConnected)
      {
        // The account identity is sent together with this app instance's id, the stored ProfileId
        // (-1 when unlinked) and the token login method.
        var loginResponse = SollavanApiLoginManager.LoginWithThirdPartyAPI(apiManager.ApiName,
                                                                                apiManager.Id,
                                                                                apiManager.DisplayName,
                                                                                apiManager.Email,
                                                                                _appSettings.ApplicationInstanceId,
                                                                                _appSettings.ProfileId,
                                                                                (int)SocialLoginMethod.Token);
        if (loginResponse.ProfileID > -1)
        {
          // The comparison has to use the old ProfileId, which is why it runs before
          // PersistRemoteLoginResponse overwrites it. Example: stored 12, server returns 40 and
          // AutoSync is on, so AutoSync is cancelled and the warning is shown. A stored -1 means
          // no earlier profile, so nothing is switched off.
          if (_appSettings.ProfileId > -1 && loginResponse.ProfileID != _appSettings.ProfileId && _appSettings.AutoSyncActive)
          {
            ToggleAutoSyncState(MessageResult.Cancel);
            RaiseShowMessageEvent("AutoSync",
            "You've logged in with a different profile.\n\n" +
            "AutoSync has been switched off so future sync messages don't get sent to the wrong profile.\n\n" +
            "Please log back in with your original profile then switch AutoSync back on if you want to keep your devices in sync.",
            MessageType.Exclamation,
            MessageButtons.Ok);
          }

          // The settings are updated before the event is raised, so listeners read the new
          // profile.
          PersistRemoteLoginResponse(loginResponse);
          RaiseAccountConnectionStateChangedEvent(); //App is linked to Sollavan API (When at least one of the Third-Party APIs are connected)
          return true;
        }
        else
        {
          // Only a server rejection stamps the failure time. The not-connected branch below logs a
          // warning but leaves later attempts unthrottled.
          _lastApiLoginFailTime = DateTime.Now;
          LogWriter.Warn("Can't log into SollavanAPI using " + apiManager.ApiName + ", Sollavan API login failed with -1 profile id");
        }
      }
      else
      {
        LogWriter.Warn("Can't log into SollavanAPI using " + apiManager.ApiName + ", app not logged connected to " + apiManager.ApiName);
      }
      return false;
    }

    /// <summary>
    /// Only changes the in-memory settings object. Writing the settings to storage is left to the
    /// callers, for example through SaveApplicationSettings.
    /// </summary>
    private void PersistRemoteLoginResponse(SollavanLoginResponse loginResponse)
    {
      _appSettings.ProfileId = loginResponse.ProfileID; //This is how the app can tell its linked to the Sollavan API
      _appSettings.DisplayName = loginResponse.DisplayName;
      _appSettings.EmailAddress = loginResponse.EmailAddress;
      _appSettings.AccessKey = loginResponse.AccessKey;
      LogWriter.Info(string.Format("Login data updated ProfileId[{0}] DisplayName[{1}] EmailAddress[{2}]", _appSettings.ProfileId, _appSettings.DisplayName, _appSettings.EmailAddress));
    }

    /// <summary>
    /// Follows the same throttle, profile-change and persist steps as the third-party login, but
    /// authenticates with an email address and a temporary code.
    /// </summary>
    private bool DoSollavanLoginUsingEmailAndTempCode(string email, string tempCode)
    {
      LogWriter.Debug("Attempting Login to SollavanAPI using email a temp code");
      var secondsSinceLastLoginFail = (DateTime.Now - _lastApiLoginFailTime).TotalSeconds;
      if(secondsSinceLastLoginFail <= FailedApiLoginThrottleThresholdSeconds)
      {
        LogWriter.Debug(string.Format("Not attempting login as seconds since last failed login [{0}] not outside FailedApiLoginThrottleThresholdSeconds[{1}]",
          secondsSinceLastLoginFail,
          FailedApiLoginThrottleThresholdSeconds));
        return false;
      }
      // The current ProfileId is sent along, as in the third-party login.
      var loginResponse = SollavanApiLoginManager.LoginWithEmailAndTempLoginCode(email,tempCode,_appSettings.ApplicationInstanceId,_appSettings.ProfileId);
      if (loginResponse.ProfileID > -1)
      {
        if (_appSettings.ProfileId > -1 && loginResponse.ProfileID != _appSettings.ProfileId && _appSettings.AutoSyncActive)
        {
          ToggleAutoSyncState(MessageResult.Cancel);
          RaiseShowMessageEvent("AutoSync",
          "You've logged in with a different profile.\n\n" +
          "AutoSync has been switched off so future sync messages don't get sent to the wrong profile.\n\n" +
          "Please log back in with your original profile then switch AutoSync back on if you want to keep your devices in sync.",
          MessageType.Exclamation,
          MessageButtons.Ok);
        }

        PersistRemoteLoginResponse(loginResponse);
        // The code is stored only after the server has accepted it, so a rejected code is never
        // kept.
        _appSettings.EmailLoginTempCode = tempCode;

        RaiseAccountConnectionStateChangedEvent(); //App is linked to Sollavan API (When at least one of the Third-Party APIs are connected)
        return true;
      }
      else
      {
        _lastApiLoginFailTime = DateTime.Now;
        LogWriter.Warn("Can't log into SollavanAPI using email and temp code, Sollavan API login failed with -1 profile id");
      }
      return false;
    }

    /// <summary>
    /// Logs in with only the stored email address and the token login method, and stores no
    /// temporary code. Besides the sequence above, IsConnectedToEmailAccount and
    /// IsConnectedToSollavanAPI call this method when they are asked to log in.
    /// </summary>
    private bool DoSollavanLoginUsingEmail(string email)
    {
      LogWriter.Debug("Attempting Login to SollavanAPI using email a temp code");
      var secondsSinceLastLoginFail = (DateTime.Now - _lastApiLoginFailTime).TotalSeconds;
      if(secondsSinceLastLoginFail <= FailedApiLoginThrottleThresholdSeconds)
      {
        LogWriter.Debug(string.Format("Not attempting login as seconds since last failed login [{0}] not outside FailedApiLoginThrottleThresholdSeconds[{1}]",
          secondsSinceLastLoginFail,
          FailedApiLoginThrottleThresholdSeconds));
        return false;
      }
      // Uses the same shared throttle timestamp as the other login methods, so a failure here also
      // delays the third-party logins.
      var loginResponse = SollavanApiLoginManager.LoginWithEmail(email,_appSettings.ApplicationInstanceId,_appSettings.ProfileId, (int)SocialLoginMethod.Token);
      if (loginResponse.ProfileID > -1)
      {
        if (_appSettings.ProfileId > -1 && loginResponse.ProfileID != _appSettings.ProfileId && _appSettings.AutoSyncActive)
        {
          ToggleAutoSyncState(MessageResult.Cancel);
          RaiseShowMessageEvent("AutoSync",
          "You've logged in with a different profile.\n\n" +
          "AutoSync has been switched off so future sync messages don't get sent to the wrong profile.\n\n" +
          "Please log back in with your original profile then switch AutoSync back on if you want to keep your devices in sync.",
          MessageType.Exclamation,
          MessageButtons.Ok);
        }

        PersistRemoteLoginResponse(loginResponse);

        RaiseAccountConnectionStateChangedEvent(); //App is linked to Sollavan API (When at least one of the Third-Party APIs are connected)
        return true;
      }
      else
      {
        _lastApiLoginFailTime = DateTime.Now;
        LogWriter.Warn("Can't log into SollavanAPI using email and temp code, Sollavan API login failed with -1 profile id");
      }
      return false;
    }

    public void ConnectToFacebook()
    {
      // No login happens here. The method only raises the event with the dialog spec built by
      // GetWebDialogSpec.
      RaiseOpenWebDialogEvent(GetWebDialogSpec(WebDialogActions.FacebookLogin));
    }
    public void ConnectToSpotify()
    {
      RaiseOpenWebDialogEvent(GetWebDialogSpec(WebDialogActions.SpotifyLogin));
    }

    public void ConnectToAppleId()
    {
      RaiseOpenWebDialogEvent(GetWebDialogSpec(WebDialogActions.AppleIdLogin));
    }

    public void ConnectToEmail()
    {
      // Passing true means that an address that is already stored can itself start a server login.
      // The get-started event is raised only when no address is stored.
      if(!IsConnectedToEmailAccount(true))
      {
        RaiseOpenGetStartedWithEmailEvent();
      }
    }

    private void RaiseOpenGetStartedWithEmailEvent()
    {
      // The null check lets the method run when nothing has subscribed.
      if (OpenGetStartedWithEmailEvent != null)
      {
        OpenGetStartedWithEmailEvent();
      }
    }

    /// <summary>
    /// Builds the dialog description for each account action. The Spotify and Apple Id logout specs
    /// carry an empty URL, and the Facebook share spec comes ready-made from the Facebook manager.
    /// Any action value that is not listed returns null.
    /// </summary>
    public WebDialogSpec GetWebDialogSpec(WebDialogActions action)
    {
      switch (action)
      {
        case WebDialogActions.FacebookLogin:
          return new WebDialogSpec()
          {
            URL = _facebookManager.GetLoginUrl(),
            Action = WebDialogActions.FacebookLogin,
            Title = "Connect Sollavan to Facebook"
          };
        case WebDialogActions.FacebookLogout:
          return new WebDialogSpec()
          {
            URL = _facebookManager.GetLogoutUrl(),
            Action = WebDialogActions.FacebookLogout,
            PostData = "",
            Title = "Disconnect Sollavan from Facebook"
          };
        case WebDialogActions.FacebookShare:
          return _facebookManager.GetFacebookShareApplicationWebDialog();
        case WebDialogActions.SpotifyLogin:
          return new WebDialogSpec()
          {
            URL = _spotifyManager.AuthorisationURL,
            Action = WebDialogActions.SpotifyLogin,
            Title = "Connect Sollavan to Spotify"
          };
        case WebDialogActions.SpotifyLogout:
          return new WebDialogSpec()
          {
            URL = string.Empty,
            Action = WebDialogActions.SpotifyLogout,
            Title = "Disconnect Sollavan from Spotify"
          };

        case WebDialogActions.AppleIdLogin:
          return new WebDialogSpec()
          {
            URL = _appleIdManager.AuthorisationURL,
            Action = WebDialogActions.AppleIdLogin,
            Title = "Connect Sollavan to your Apple Id"
          };
        case WebDialogActions.AppleIdLogout:
          return new WebDialogSpec()
          {
            URL = string.Empty,
            Action = WebDialogActions.AppleIdLogout,
            Title = "Disconnect Sollavan from your Apple Id"
          };
        default:
          return null;
      }
    }

    public void DisconnectFromFacebook()
    {
      // Unlike Spotify and Apple Id below, Facebook disconnection goes through a logout dialog.
      // The local Facebook login is cleared separately, by PerformFacebookDisconnect.
      RaiseOpenWebDialogEvent(GetWebDialogSpec(WebDialogActions.FacebookLogout));
    }

    /// <summary>
    /// The local token is dropped first, so the check that follows sees Spotify as disconnected.
    /// The Sollavan profile is cleared only if no other account is still linked.
    /// </summary>
    public void DisconnectFromSpotify()
    {
      _spotifyManager.Disconnect();
      ClearSollavanLoginIfNoLongerConnectedToThirdParty();
      RaiseThirdPartyConnectionStateChangedEvent();
      // Saved after the possible profile reset, so a cleared ProfileId is written as well.
      SaveApplicationSettings();
      RaiseShowMessageEvent("Spotify disconnect", "Sollavan has been disconnected from your Spotify account", MessageType.Information, MessageButtons.Ok);
    }

    public void DisconnectFromAppleId()
    {
      // Follows the same order as DisconnectFromSpotify: drop the token, check the remaining
      // accounts, notify, save, then tell the user.
      _appleIdManager.Disconnect();
      ClearSollavanLoginIfNoLongerConnectedToThirdParty();
      RaiseThirdPartyConnectionStateChangedEvent();
      SaveApplicationSettings();
      RaiseShowMessageEvent("AppleId disconnect", "Sollavan has been disconnected from your Apple Id", MessageType.Information, MessageButtons.Ok);
    }
    
    /// <summary>
    /// Handles the page data returned by the Facebook login dialog. Data that doesn't look like a
    /// login result is ignored and returns false with no message. If Facebook succeeds but the
    /// Sollavan login fails, the Facebook login is undone, so the app is never linked to Facebook
    /// without a profile.
    /// </summary>
    public bool LoginToFacebook(string responseData)
    {
      if (_facebookManager.LoginIsLikely(responseData))
      {
        FacebookLoginResult loginResult = _facebookManager.PerformLogin(responseData);
        if (loginResult.LoginSuccessful)
        {
          // This attempt is subject to the shared throttle. If a login failed recently it returns
          // false at once, and the Facebook login is then undone below.
          var loggedIn = DoSollavanLoginUsingThirdPartyAPI(_facebookManager);
          // Runs whether or not the Sollavan login succeeded.
          CollectAndExposeDetailedVersionInformation();
          if (!loggedIn)
          {
            // The Facebook login is cleared before the account check, so Facebook no longer counts
            // as connected when the profile is considered.
            _facebookManager.ClearLogin();
            ClearSollavanLoginIfNoLongerConnectedToThirdParty();
            RaiseShowMessageEvent("Login failed","Couldn't connect to Facebook, login to Sollavan API failed.\nPlease try again.",MessageType.Exclamation,MessageButtons.Ok);
            return loggedIn;
          }

          RaiseThirdPartyConnectionStateChangedEvent();
          SaveApplicationSettings();
          RaiseShowMessageEvent("Facebook connected", "Sollavan has been connected to your Facebook account", MessageType.Information, MessageButtons.Ok);
          return loggedIn;
        }
        else
        {
          // Another account may still hold the profile. The profile is cleared only if none is
          // left.
          ClearSollavanLoginIfNoLongerConnectedToThirdParty();
          // Only the missing-email failure sets an ErrorCode; the others leave it null.
          var errorMessage = "MissingEmail".Equals(loginResult.ErrorCode) ? "Email address is required for a Sollavan account.\n\nPlease try again and grant the appropriate permissions." : "Please try again.";
          RaiseShowMessageEvent("Login failed", string.Format("Facebook login failed.\n{0}", errorMessage), MessageType.Exclamation, MessageButtons.Ok);
          return false;
        }
      }
      else
      {
        // Page data that does not look like a login result returns quietly, with no message and no
        // state change.
        return false;
      }
    }

    /// <summary>
    /// Processed tells the caller whether this URL belonged to the Spotify redirect at all.
    /// Authorised reports the Spotify result only, even if the Sollavan login fails afterwards.
    /// </summary>
    public AuthorisationProcessResult ProcessSpotifyAuthorisationResult(string url, string responseData)
    {
      // Both flags start false. A URL that does not begin with the Spotify redirect URL returns
      // them unchanged.
      AuthorisationProcessResult result = new AuthorisationProcessResult() { Processed = false, Authorised = false };
      if (url.StartsWith(_spotifyManager.AuthorisationRedirectURL))
      {
        var spotifyAuthPayload = string.Empty;
        try
        {
          var htmlDoc = new HtmlDocument();
          htmlDoc.LoadHtml(responseData);
          // GetElementbyId returns null when no element has the id "payload". Reading InnerHtml
          // then throws, and the catch below returns with Processed still false, as it does for
          // any other parse failure.
          spotifyAuthPayload = htmlDoc.GetElementbyId("payload").InnerHtml;
        }
        catch (Exception)
        {
          LogWriter.Error("Spotify auth payload cannot be parsed from Source["+responseData+"]");
          return result;
        }
        // Processed is set only once the payload has been extracted, so a parse failure reports
        // the URL as not handled.
        result.Processed = true;
        AuthenticationResult authResult = _spotifyManager.SetupAuthentication(spotifyAuthPayload);
        result.Authorised = authResult.Successful;
        if (authResult.Successful)
        {
          // The server login can fail through the shared throttle as well as through a server
          // rejection. Either way the Spotify connection is rolled back.
          var loggedInToSollavan = DoSollavanLoginUsingThirdPartyAPI(_spotifyManager);
          CollectAndExposeDetailedVersionInformation();
          if(!loggedInToSollavan)
          {
            // Rolls back the Spotify connection, so that a linked account never exists without a
            // Sollavan profile.
            _spotifyManager.Disconnect();
            ClearSollavanLoginIfNoLongerConnectedToThirdParty();
            // The Spotify result's ErrorCode picks the message text. Only "MissingEmail" adds the
            // permissions hint.
            var errorMessage = authResult.ErrorCode.Equals("MissingEmail") ? "Email address is required for a Sollavan account.\n\nPlease try again and grant the appropriate permissions." : "Please try again.";
            RaiseShowMessageEvent("Login failed","Couldn't connect to Spotify, login to Sollavan API failed.\n" + errorMessage,MessageType.Exclamation,MessageButtons.Ok);
          }
          else
          {
            RaiseThirdPartyConnectionStateChangedEvent();
            SaveApplicationSettings();
            RaiseShowMessageEvent("Spotify connected", "Sollavan has been connected to your Spotify account", MessageType.Information, MessageButtons.Ok);
          }
        }
        else
        {
          var errorMessage = authResult.ErrorCode.Equals("MissingEmail") ? "Email address is required to connect to your Spotify account.\n\nPlease try again and grant the appropriate permissions." : "Please try again.";
          RaiseShowMessageEvent("Connection failed", string.Format("Spotify connection failed.\n{0}", errorMessage), MessageType.Exclamation, MessageButtons.Ok);
        }
      }
      return result;
    }

    public AuthorisationProcessResult ProcessAppleIdAuthorisationResult(string url, string responseData)
    {
      AuthorisationProcessResult result = new AuthorisationProcessResult() { Processed = false, Authorised = false };
      // Both the success redirect and the error redirect are claimed, so Processed becomes true
      // for either.
      if (url.StartsWith(_appleIdManager.AuthorisationRedirectURL)
       || url.StartsWith(_appleIdManager.AuthorisationErrorRedirectURL))
      {
        result.Processed = true;
        // This default result covers the error redirect and a failed parse alike. Both end in the
        // "Connection failed" message, and "Cancelled" selects the generic text.
        AuthenticationResult authResult = new AuthenticationResult() { ErrorCode = "Cancelled", Successful = false };
        //Success
        if(url.StartsWith(_appleIdManager.AuthorisationRedirectURL))
        {
          var appleIdAuthPayload = string.Empty;
          // Unlike the Spotify path, a parse failure here is caught without returning early, so
          // Processed stays true and the user sees the failure message.
          try
          {
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(responseData);
            appleIdAuthPayload = htmlDoc.GetElementbyId("payload").InnerHtml;
            authResult = _appleIdManager.SetupAuthentication(appleIdAuthPayload);
            // Authorised is set inside the try block, so it stays false when parsing throws.
            result.Authorised = authResult.Successful;
          }
          catch (Exception)
          {
            LogWriter.Error("AppleId auth payload cannot be parsed from Source["+responseData+"]");
          }
        }
        //Error or success
        if (authResult.Successful)
        {
          // Runs only when the Apple Id authentication succeeded; the error redirect never reaches
          // a server login.
          var loggedInToSollavan = DoSollavanLoginUsingThirdPartyAPI(_appleIdManager);
          CollectAndExposeDetailedVersionInformation();
          if(!loggedInToSollavan)
          {
            _appleIdManager.Disconnect();
            ClearSollavanLoginIfNoLongerConnectedToThirdParty();
            var errorMessage = authResult.ErrorCode.Equals("MissingEmail") ? "Email address is required for a Sollavan account.\n\nPlease try again and grant the appropriate permissions." : "Please try again.";
            RaiseShowMessageEvent("Login failed", "Couldn't connect to your Apple Id, login to Sollavan API failed.\n" + errorMessage,MessageType.Exclamation,MessageButtons.Ok);
          }
          else
          {
            RaiseThirdPartyConnectionStateChangedEvent();
            SaveApplicationSettings();
            RaiseShowMessageEvent("Apple Id connected", "Sollavan has been connected to your Apple Id", MessageType.Information, MessageButtons.Ok);
          }
        }
        else
        {
          var errorMessage = authResult.ErrorCode.Equals("MissingEmail") ? "Email address is required to connect to your Apple Id.\n\nPlease try again and grant the appropriate permissions.\n\nIf you have connected to Sollavan in the past you may need to remove the old connection. On your device go to Settings > tap [your name] > Password & Security > Apple ID logins > Sollavan > Stop using Apple ID" : "Please try again.";
          RaiseShowMessageEvent("Connection failed", "Apple Id connection failed.\n" + errorMessage , MessageType.Exclamation, MessageButtons.Ok);
        }
      }
      return result;
    }

    private void ClearSollavanLoginIfNoLongerConnectedToThirdParty()
    {
      // Acts only while the app is logged in and no account of any kind remains linked. Because
      // the first condition requires an existing login and && short-circuits,
      // IsConnectedToEmailAccount(true) only runs when already logged in, so it never starts a
      // login here.
      if (IsConnectedToSollavanAPI(false) && 
          !_facebookManager.IsConnected() && 
          !_spotifyManager.IsConnected && 
          !_appleIdManager.IsConnected && 
          !IsConnectedToEmailAccount(true))
      {
        _appSettings.ProfileId = -1; //This is how the app can tell its linked to the Sollavan API
        if (IsAutoSyncActive())
        {
          // AutoSync is switched off together with the profile.
          ToggleAutoSyncState(MessageResult.Cancel);
        }
        // This method saves the settings itself, so callers that also save write them a second
        // time.
        SaveApplicationSettings();
        RaiseAccountConnectionStateChangedEvent(); //App is not linked to Sollavan API (when all third-party APIs are not connected)
      }
    }

    private void RaiseAccountConnectionStateChangedEvent()
    {
      // The null check lets the event be raised when nothing has subscribed.
      if (AccountConnectionStateChanged != null)
      {
        AccountConnectionStateChanged();
      }
    }

    private void RaiseThirdPartyConnectionStateChangedEvent()
    {
      // The null check lets the event be raised when nothing has subscribed.
      if (ThirdPartyConnectionStateChanged != null)
      {
        ThirdPartyConnectionStateChanged();
      }
    }

    public bool PerformFacebookDisconnect(string navigatedUrl)
    {
      // Passing false means no server login is tried before disconnecting. The method returns true
      // in every case, whether or not Facebook was connected.
      if (IsConnectedToFacebook(false))
      {
        _facebookManager.ClearLogin();
        ClearSollavanLoginIfNoLongerConnectedToThirdParty();
        RaiseThirdPartyConnectionStateChangedEvent();
        SaveApplicationSettings();
        RaiseShowMessageEvent("Facebook disconnect", "Sollavan has been disconnected from your Facebook account", MessageType.Information, MessageButtons.Ok);
      }
      return true;
    }

    private void HandleFacebookAccessTokenExpiredEvent()
    {
      _facebookManager.ClearLogin();
      _facebookManager.SaveState(); //Needed otherwise when the dll tries to call FacebookManager::Load it will fail
      // The login is cleared first, so the account check that follows no longer sees Facebook as
      // connected.
      ClearSollavanLoginIfNoLongerConnectedToThirdParty();
      RaiseThirdPartyConnectionStateChangedEvent();
      SaveApplicationSettings();
      RaiseShowMessageEvent("Facebook access expired", "The connection to your Facebook account has expired, Sollavan needs to be reconnected to your Facebook account", MessageType.Information, MessageButtons.Ok);
    }

    public bool IsConnectedToEmailAccount(bool doSollavanApiLogin = true)
    {
      // "Connected" here only means that a non-blank address is stored. The server is not
      // consulted for this result.
      var result = !string.IsNullOrWhiteSpace(_appSettings.EmailAddress);
      // A login triggered here does not change the return value. Example: with an address stored
      // and the login throttled, the method still returns true.
      if (result && !SollavanApiLoginManager.IsLoggedIn)
      { 
        LogWriter.Debug("Not logged into Sollavan");
        if (doSollavanApiLogin)
        {
          DoSollavanLoginUsingEmail(_appSettings.EmailAddress);
        }
      }

      return result;
    }

    public bool IsConnectedToFacebook(bool doSollavanApiLogin = true)
    {
      // The result comes from the Facebook manager alone. A server login attempt made here does
      // not alter it.
      var result = _facebookManager.IsConnected();
      if (result && !SollavanApiLoginManager.IsLoggedIn)
      {
        LogWriter.Debug("Not logged into Sollavan");
        if (doSollavanApiLogin)
        {
          DoSollavanLoginUsingThirdPartyAPI(_facebookManager);
        }
      }

      return result;
    }

    public bool IsConnectedToSpotify(bool doSollavanApiLogin = true)
    {
      // The result comes from the Spotify manager alone. A server login attempt made here does not
      // alter it.
      var result = _spotifyManager.IsConnected;
      if (result && !SollavanApiLoginManager.IsLoggedIn)
      {
        LogWriter.Debug("Not logged into Sollavan");
        if (doSollavanApiLogin)
        {
          DoSollavanLoginUsingThirdPartyAPI(_spotifyManager);
        }
      }

      return result;
    }

    public bool IsConnectedToAppleId(bool doSollavanApiLogin = true)
    {
      var result = _appleIdManager.IsConnected;
      // Unlike the other account checks, this one asks
      // SollavanApiLoginManager.IsConnectedToAppleId rather than IsLoggedIn before deciding
      // whether to log in.
      if (result && !SollavanApiLoginManager.IsConnectedToAppleId)
      {
        LogWriter.Debug("AppleId not connected to Sollavan API");
        if (doSollavanApiLogin)
        {
          DoSollavanLoginUsingThirdPartyAPI(_appleIdManager);
        }
      }

      return result;
    }

    public bool HasEmailAddress
    {
      // Uses the same test as IsConnectedToEmailAccount but never triggers a login.
      get { return !string.IsNullOrWhiteSpace(_appSettings.EmailAddress); }
    }

    public bool IsConnectedToSollavanAPI(bool doSollavanApiLogin = true)
    {
      // At most one login is tried, chosen in the order email, Facebook, Spotify. The result is
      // read from IsLoggedIn again afterwards, so it reflects that attempt.
      if (!SollavanApiLoginManager.IsLoggedIn)
      {
        LogWriter.Debug("Not logged into Sollavan");
        if (doSollavanApiLogin)
        {
          if(IsConnectedToEmailAccount(false))
          {
            DoSollavanLoginUsingEmail(_appSettings.EmailAddress);
          }
          else if(IsConnectedToFacebook(false))
          {
            DoSollavanLoginUsingThirdPartyAPI(_facebookManager);
          }
          else if (IsConnectedToSpotify(false))
          {
            DoSollavanLoginUsingThirdPartyAPI(_spotifyManager);
          }
        }
      }
      return SollavanApiLoginManager.IsLoggedIn;
    }

    public void ShareTrackOnFacebook(DLL_Track trackToShare)
    {
      if (_facebookManager.IsConnected())
      {
        // Shares the track's title with the URL of its first source.
        _facebookManager.ShareTrackWithDialog(trackToShare.Title, trackToShare.Sources[0].URL);
      }
      else
      {
        RaiseShowMessageEvent("Share Track on Facebook", "Please connect Sollavan to your Facebook account to share tracks on your Facebook feed", MessageType.Information, MessageButtons.Ok);
      }
    }

    public void ShareApplicationOnFacebook()
    {
      // Goes straight to the manager without checking the Facebook connection, unlike
      // ShareTrackOnFacebook.
      _facebookManager.ShareSollavanWithDialog();
    }

    public bool DebuggingModeEnabled()
    {
      return _debugModeEnabled;
    }

    /// <summary>
    /// Sets the repository threshold, the root level and every current logger's level, so loggers
    /// created later inherit the level from the root.
    /// </summary>
    public void SetDebugging(bool debuggingMode)
    {
      _debugModeEnabled = debuggingMode;

      string loggingLevel = "DEBUG";
      if (!_debugModeEnabled)
        loggingLevel = "INFO";

      var repositories = LogManager.GetAllRepositories();
      foreach (var repo in repositories)
      {
        // Levels are looked up by name in each repository's LevelMap, using "DEBUG" when debugging
        // and "INFO" otherwise.
        repo.Threshold = repo.LevelMap[loggingLevel];
        // The cast requires every repository to be a log4net Hierarchy, the default repository
        // type.
        var hier = (Hierarchy)repo;
        hier.Root.Level = hier.LevelMap[loggingLevel];
        foreach (var log in hier.GetCurrentLoggers())
        {
          ((Logger)log).Level = hier.LevelMap[loggingLevel];
        }
      }
    }

    /// <summary>
    /// Does nothing once the update manager reports that the version has been checked. When an
    /// update exists, the user is notified, any old download file is removed and the download runs
    /// as a background job. FinishBackgroundJob runs on every path, including exceptions and the
    /// already-checked case. The method returns true once an update is found, even if a later step
    /// throws.
    /// </summary>
    public bool CheckForUpdates()
    {
      var updateAvailable = false;
      try
      {
        if(!_updateManager.IsVersionChecked())
        { 
          BackgroundJobManager.UpdateGUIForJobState("Checking for updates..", 0, false);
          if(_updateManager.UpdateIsAvailable())
          {
            updateAvailable = true;
            LogWriter.Debug("App needs updating");
            if(NotifyUserOfUpdateEvent != null)
            {
              NotifyUserOfUpdateEvent();
            }
            string pathToSaveUpdate = _envSettings.TempAppUpdateFilePath;
            LogWriter.Debug("Path to save update file["+pathToSaveUpdate+"]");
            //If the user elects to update while they are downloading stop and delete the file now
            if (_updateManager.IsUpdateSaveLocationValid(pathToSaveUpdate) && File.Exists(pathToSaveUpdate))
            {
              // Removing the old file first means the download that follows starts from scratch.
              File.Delete(pathToSaveUpdate); 
            }

            // The update is prepared before the background download job is started.
            _updateManager.PrepareUpdate(pathToSaveUpdate);
            // The download runs in BackgroundDownloadUpdate through the job manager rather than on
            // this call.
            BackgroundJobManager.StartJob(BackgroundDownloadUpdate, "Downloading update..", false);
          }
          else
          {
            BackgroundJobManager.UpdateGUIForJobState("done", 100, false);
          }
        }
      }
      catch (Exception eX)
      {
        // Any exception is logged and the job is shown as failed rather than propagating to the
        // caller.
        BackgroundJobManager.UpdateGUIForJobState("Failed", 100, false);
        LogWriter.Error(APICommon.ErrorHandling.ExtractExceptionInfo(eX, "Update failed"));
      }
      FinishBackgroundJob();
      return updateAvailable;
    }

    public void InstallUpdate()
    {
      // Only sets the flag and raises the exit event. The install itself is not started here.
      _installUpdateOnExit = true;
      if (ApplicationExitEvent != null)
      {
        ApplicationExitEvent();
      }
    }
    
    /// <summary>
    /// Only two states change anything: Playing resets the fast-listen timer and Ended enables the
    /// play-next timer. Every other state is just logged.
    /// </summary>
    private void MediaPlayerPlayStateChangeHandler(MediaPlayerPlayState state)
    {
      switch (state)
      {
        case MediaPlayerPlayState.Buffering:
          LogWriter.Debug("MediaPlayer StateChange[Buffering]");
          break;

        case MediaPlayerPlayState.Waiting:
          LogWriter.Debug("MediaPlayer StateChange[Waiting]");
          break;

        case MediaPlayerPlayState.Reconnecting:
          LogWriter.Debug("MediaPlayer StateChange[Reconnecting");
          break;

        case MediaPlayerPlayState.Last:
          LogWriter.Debug("MediaPlayer StateChange[Last");
          break;

        case MediaPlayerPlayState.Playing:
          LogWriter.Debug("MediaPlayer StateChange[Playing]");
          ResetFastListenTimer();
          break;
        case MediaPlayerPlayState.Ended:
          LogWriter.Debug("MediaPlayer StateChange[Ended]");
          EnablePlayNextTrackTimer(true);
          break;

        default:
          LogWriter.Debug("MediaPlayer StateChange Default: ActualState["+state.ToString()+"]");
          break;
      }
    }

    public void MediaPlayerPositionChangeHandler()
    {
      // Each position change goes through ResetFastListenTimer, the same call made when playback
      // starts.
      ResetFastListenTimer();
    }

    public void MediaPlayerBufferingStartedHandler()
    {
      LogWriter.Debug("Buffering started");
      // On a playlist, _trackFailedToPlay stays true for as long as buffering lasts.
      // MediaPlayerBufferingFinishedHandler sets it back to false.
      if (_activeTracklist.Equals(TrackListType.Playlist))
      {
        LogWriter.Debug("On playlist so lock the current track's listen flag");
        _trackFailedToPlay = true;
      }

      if (_fastListenModeEnabled)
      {
        // The fast-listen timer is stopped while buffering, so time spent loading is not counted.
        // The finished handler resets it.
        StopFastListenTimer();
      }

      // The streaming warning appears at most once, since nothing here sets _bufferingMessageShown
      // back to false. It is also shown only for a track that is not preloaded and when the
      // warning setting is on.
      if (!_bufferingMessageShown)
      {
        DLL_Track playingTrack = GetPlayingTrack();
        if ((playingTrack != null) &&
            (!playingTrack.IsPreloaded()) &&
            ((bool)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback)))
        {
          RaiseShowMessageEvent("Buffering", "Playing preview from a server on the internet. If you experience playback problems then you can get much better playback performance by using the Preload option available in the Tracks menu.", MessageType.Information, MessageButtons.Ok);
          _bufferingMessageShown = true;
        }
      }
    }

    public void MediaPlayerBufferingFinishedHandler()
    {
      LogWriter.Debug("Buffering finished");
      if (_activeTracklist.Equals(TrackListType.Playlist))
      {
        LogWriter.Debug("On playlist so unlock the current track's listen flag");
        // Mirrors the start handler: the flag is released only when the playlist is the active
        // list.
        _trackFailedToPlay = false;
      }
      // Called whether or not fast-listen mode is enabled, unlike the stop in the start handler.
      ResetFastListenTimer();
    }

    public APICommon.Common.DLL_Track GetPlayingTrack()
    {
      // Only the playlist and shortlist have a playing track. Any other list type gives null.
      switch (GetActiveTrackListType())
      {
        case TrackListType.Playlist:
          return _playlistManager.GetPlayingTrack();

        case TrackListType.Shortlist:
          return _shortlistManager.GetPlayingTrack();

        default:
          return null;
      }
    }

    private void SavePlayingTrackData()
    {
      APICommon.Common.DLL_Track track = GetPlayingTrack(); //'Same' object reference

      // When no list is active the manager is null and nothing is saved.
      TrackListManager trackListManager = GetActiveTrackList();
      if (trackListManager != null)
      {
        trackListManager.SaveTrackData(track);
      }
    }

    /// <summary>
    /// Handles player errors in two ways. For a missing source on a preloaded track, it clears the
    /// preload, saves the track and enables the replay timer so the track is tried again from the
    /// remote source. For every other error it builds a user message from the error code. In every
    /// case the track is then marked as failed. When playback messages are turned off, a
    /// notification is raised instead of a modal message, and in fast-listen mode playback moves on
    /// through the play-next timer.
    /// </summary>
    public void MediaPlayerErrorHandler(MediaPlayerError error, Exception exception)
    {
      if(exception != null)
      {
        LogWriter.Error(string.Format("MediaPlayer error Code[{0}] Message[{1}], Exception was raised", error.errorCode, error.errorMessage), exception);
      }
      var messageWithSettingTip = "To stop playback being interupted during Fast Listen mode deselect \"Show messages on playback error\" in General Settings.";
      if (error.commonError == MediaPlayerCommonError.SourceNotFound)
      {
        APICommon.Common.DLL_Track playingTrack = GetPlayingTrack();
        //The user could have manually deleted a preload - Try to recover by clearing the preload then trying again
        if ((playingTrack != null) && (playingTrack.IsPreloaded()))
        {
          LogWriter.Error("MediaPlayer error, failed playing preloaded preview [" + error.sourceURL + "] Message[" + error.errorMessage + "], trying to recover by clearing and playing remotely");
          playingTrack.UnPreload();
          SavePlayingTrackData();
          _replayCurrentTrackTimer.Enabled = true;
        }

        if ( _appSettings.bShowMessageOnPlaybackErrors)
        {
          // A URL equal to EmptyMediaURL and a blank URL both get the "Empty preview URL" message.
          if (error.sourceURL.Equals(EmptyMediaURL) || string.IsNullOrEmpty(error.sourceURL.Trim()))
          {
            RaiseShowMessageEvent("Player Error", "Empty preview URL\n\nThere may be a problem at the source.\n\n" + messageWithSettingTip, MessageType.Error, MessageButtons.Ok);
          }
          else
          {
            RaiseShowMessageEvent("Player Error", "Failed playing preview at [" + error.sourceURL + "]\n\nYou could try preloading the track but this is usually due to a corrupt or missing preview file.\n\n" + messageWithSettingTip, MessageType.Error, MessageButtons.Ok);
          }
        }
        LogWriter.Error("MediaPlayer error, failed playing preview [" + error.sourceURL + "] Message[" + error.errorMessage + "]");
      }
      else 
      {
        if (_appSettings.bShowMessageOnPlaybackErrors)
        {
          // These two error codes get the message about needing an internet connection. Every
          // other code gets the generic report message.
          if (error.errorCode == -1072885352 ||
            error.errorCode == -1072885581)
          {
            RaiseShowMessageEvent("Player Error", error.errorMessage + ".\n\nYou must be connected to the internet to play remote previews.\n\n" +messageWithSettingTip, MessageType.Error, MessageButtons.Ok);
          }
          else
          {
            RaiseShowMessageEvent("Player Error", string.Format("Error [{0}]\n [{1}]\n\n{2}\n\n{3}", error.errorCode, error.errorMessage, "If this problem persists please generate a report in the help menu and send it to support.", messageWithSettingTip), MessageType.Error, MessageButtons.Ok);
          }
        }
        LogWriter.Error("MediaPlayer error, ErrorCode[" + error.errorCode.ToString() + "] Message[" + error.errorMessage + "] URL[" + error.sourceURL + "]");
      }
      // Set after both branches, so every error marks the current track as failed.
      _trackFailedToPlay = true;
      if(!_appSettings.bShowMessageOnPlaybackErrors)
      {
        RaiseShowNotificationMessageEvent(NotificationMessageType.General, "Problem with preview source.\n\nTo see more information choose \"Show messages on playback error\" in General Settings.");
        if(this.IsFastListenEnabled())
        {
          // Only with messages off and fast listen on: no dialog blocks playback, so the next
          // track is started by the timer.
          _playNextTrackTimer.Enabled = true;         
        }
      }
    }
  }
}

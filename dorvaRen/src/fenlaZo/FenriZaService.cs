/*
 * Exposes a WCF duplex service through which clients register, unregister and ping terminal IDs
 * (TIDs), log text, and ask for loopback to be enabled for a package. Registration checks
 * per-protocol license counts for a new TID and then stores the caller's callback channel in
 * TidManager's shared list. KeepAlive only looks the TID up in that list. Most operations catch
 * every exception and turn it into a negative return code instead of letting it reach the caller:
 * -60 for no free license, -1 for an unknown TID, -1000 for an exception.
 */
using System;
using System.ServiceModel;
using System.Windows.Threading;

namespace fenlaZo
{
  //*******************************************
  // IPC: TidService
  //*******************************************
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
  public class FenriZaService : IFenriZaService
  {
    public static IFenriZaServiceCallback _callback;

    // RegisterTerminal
		int IFenriZaService.RegisterTerminal (string tid, int wtsSessionId, string wtsSessionName)
    {
      int ret = 0;

      try
      {
        BRABENIA.App.Log.Info("-------------------------------------------------------");
        BRABENIA.App.Log.Info(String.Format("IPC: RegisterTerminal (tid={0}, wtsSessionId={1}, sessionMane={2})", tid, wtsSessionId, wtsSessionName));

        // Session data is read once up front, and its protocol type decides which license count
        // applies below.
        BRABENIA.SysInfo.WtsSessionData wtsSessionData          = BRABENIA.SysInfo.GetWtsSessionData(wtsSessionId);

        // The license check runs only for a TID not yet in the list; a re-registering TID replaces
        // its old entry without being counted against the licenses.
        if (fenriZa.TidManager.GetTidObj (tid) == null)
        {
          // new session

          // check licenses
          switch (wtsSessionData._protocolType)
          {
            // Protocol types other than Console and Rdp match no case and are registered without
            // any license check.
            case BRABENIA.SysInfo.WtsSessionData.ProtocolType.Console:
              {
                int tidCnt = fenriZa.TidManager.GetTidCountForProtocolType (BRABENIA.SysInfo.WtsSessionData.ProtocolType.Console);
                int licCnt = syroTra.ParameterManager.GetLicFastUserSwitchingCount ();

                // Example: with a license count of 2 and two console TIDs already registered, 2 >=
                // 2 rejects a third; with one registered it passes. A count of 0 rejects every new
                // console TID.
                if (tidCnt >= licCnt)
                {
                  BRABENIA.App.Log.Info (String.Format ("Checking LicenseError ({0}/{1})", tidCnt, licCnt));
                  // Returning inside the try skips the registration and also the closing ret log
                  // lines below.
                  return -60; // Keine Lizendierung vorhanden
                }
                else
                {
                  BRABENIA.App.Log.Info (String.Format ("Checking License OK ({0}/{1})", tidCnt, licCnt));
                }
              }
              break;

            case BRABENIA.SysInfo.WtsSessionData.ProtocolType.Rdp:
              {
                int tidCnt = fenriZa.TidManager.GetTidCountForProtocolType (BRABENIA.SysInfo.WtsSessionData.ProtocolType.Rdp);
                int licCnt = syroTra.ParameterManager.GetLicRemoteSessionsCount ();
                if (tidCnt >= licCnt)
                {
                  BRABENIA.App.Log.Error (String.Format ("Checking LicenseError ({0}/{1})", tidCnt, licCnt));
                  return -60; // Keine Lizendierung vorhanden
                }
                else
                {
                  BRABENIA.App.Log.Info (String.Format ("Checking License OK ({0}/{1})", tidCnt, licCnt));
                }
              }
              break;
          }
        }
        else
        {
          BRABENIA.App.Log.Info (String.Format ("TID already exist -> skipping License check..."));
        }

        // The callback channel comes from the current WCF operation context, so this only works
        // inside the service call. If TidManager cannot open the TID's named mutex, the exception
        // lands in the catch below and -1000 is returned.
        var tidObj = fenriZa.TidManager.Register (tid, OperationContext.Current.GetCallbackChannel<IFenriZaServiceCallback>(), wtsSessionId, wtsSessionName);
        // Because the instance is shared, _tid only holds the TID of the most recent successful
        // RegisterTerminal.
        _tid = tid;

        BRABENIA.App.Log.Debug (String.Format("Domain:       {0}", wtsSessionData._domainName));
        BRABENIA.App.Log.Debug (String.Format("User:         {0}", wtsSessionData._userName));
        BRABENIA.App.Log.Debug (String.Format("ProtocolType: {0}", wtsSessionData._protocolType));
        BRABENIA.App.Log.Debug (String.Format("wtsSessionId: {0}", wtsSessionData._sessionId));
        BRABENIA.App.Log.Debug (String.Format ("connectState: {0}", new BRABENIA.MemBlock (wtsSessionData._connectState1).String));
      }
      catch (Exception e)
      {
        ret = -1000;
        BRABENIA.App.Log.Error("#Error in IFenriZaService.RegisterTerminal()");
        BRABENIA.App.Log.Error(" ex: " + e.Message);
        BRABENIA.App.Log.Error(" st: " + e.StackTrace);
      }

      BRABENIA.App.Log.Info(String.Format("ret: {0}", ret));
      BRABENIA.App.Log.Info("-------------------------------------------------------");
      return ret;
    }

    // UnRegisterTerminal
		int IFenriZaService.UnRegisterTerminal (string tid)
    {
      int ret = 0;

      try
      {
        BRABENIA.App.Log.Info("-------------------------------------------------------");
        BRABENIA.App.Log.Info("IPC: UnRegisterTerminal (tid=" + tid + ")");

        // ret is never changed in this method, so 0 is returned even if UnRegister throws; the
        // exception only shows in the log.
        fenriZa.TidManager.UnRegister(tid); 
      }
      catch (Exception e)
      {
        BRABENIA.App.Log.Error("#Error in IFenriZaService.UnRegisterTerminal()");
        BRABENIA.App.Log.Error(" ex: " + e.Message);
        BRABENIA.App.Log.Error(" st: " + e.StackTrace);
      }

      BRABENIA.App.Log.Info(String.Format("ret: {0}", ret));
      BRABENIA.App.Log.Info("-------------------------------------------------------");
      return ret;
    }

    // INFO
    public bool InfoReq(string info)
    {
      // Only logs the text; false is returned only if the logging itself throws.
      bool okay = true;

      try
      {
        BRABENIA.App.Log.Info("-------------------------------------------------------");
        BRABENIA.App.Log.Info("IPC: Info  (s=" + info + ")");
      }
      catch (Exception e)
      {
        okay = false;
        BRABENIA.App.Log.Error("#Error in IFenriZaService.RegisterTerminal()");
        BRABENIA.App.Log.Error(" ex: " + e.Message);
        BRABENIA.App.Log.Error(" st: " + e.StackTrace);
      }

      BRABENIA.App.Log.Info(String.Format("ret: {0}", okay));
      BRABENIA.App.Log.Info("-------------------------------------------------------");
      return okay;
    }

    public DispatcherTimer _startTimer = new DispatcherTimer();
    public string _tid = "";

    //  KeepAlive
    public int KeepAlive (string tid)
    {
      // Starts at -1 so an unknown TID reports -1, while a registered one gives 0.
      int ret = -1;

      try
      {
        BRABENIA.App.Log.Debug("-------------------------------------------------------");
        BRABENIA.App.Log.Debug("IPC: KeepAlive  (tid=" + tid + ")");

        // A plain lookup: it neither runs the alive check nor refreshes the entry's
        // _lastTimeChecked.
        if (fenriZa.TidManager.GetTidObj(tid) != null)
        {
          ret = 0;
        }
      }
      catch (Exception e)
      {
        ret = -1000;
        BRABENIA.App.Log.Error("#Error in IFenriZaService.KeepAlive()");
        BRABENIA.App.Log.Error(" ex: " + e.Message);
        BRABENIA.App.Log.Error(" st: " + e.StackTrace);
      }

      BRABENIA.App.Log.Debug(String.Format("ret: {0}", ret));
      BRABENIA.App.Log.Debug("-------------------------------------------------------");
      return ret;
    }

    // PackageEnableLoopback
		// enables loopback for UWP package
    public int PackageEnableLoopback (string package)
    {
      int ret = 0;

      try
      {
        BRABENIA.App.Log.Info("-------------------------------------------------------");
        BRABENIA.App.Log.Info("IPC: PackageEnableLoopback  (package=" + package + ")");

        // The return code of LoopbackEnable is passed to the caller unchanged.
        ret = Loopback.LoopUtil.LoopbackEnable (package);
      }
      catch (Exception e)
      {
        ret = -1000;
        BRABENIA.App.Log.Error("#Error in IFenriZaService.PackageEnableLoopback()");
        BRABENIA.App.Log.Error(" ex: " + e.Message);
        BRABENIA.App.Log.Error(" st: " + e.StackTrace);
      }

      BRABENIA.App.Log.Info(String.Format("ret: {0}", ret));
      BRABENIA.App.Log.Info("-------------------------------------------------------");
      return ret;
    }
  }
}

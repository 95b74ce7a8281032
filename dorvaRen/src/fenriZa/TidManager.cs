/*
 * Keeps the in-memory list of registered terminal IDs (TIDs). Each entry holds a client callback,
 * a Windows session id and a named mutex opened from the TID. Register, UnRegister and GetTidMode
 * first prune entries whose callback has stopped answering for longer than a configured timeout.
 * GetTidMode combines an optional configured TID with the protocol types of the registered
 * sessions and the active console session to pick one TID or a status code. Session details are
 * fetched from SysInfo on every count, mode decision and log dump; only the session id is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

//*******************************************
// Clients Handler
//*******************************************

namespace fenriZa
{
  public static class TidManager
  {
    /// <summary>
    /// Result of GetTidMode: a TID plus a status, where status 0 means _tid is to be used. A new
    /// instance starts as "multiple" with the TidNoActiveStations status.
    /// </summary>
    public class TidMode
    {
      public string _tid;
      public int _status;

      public string Tid { get => _tid; }

      public TidMode()
      {
        // default
        _status = (int)syroTra.LanlalixException.EReason.TidNoActiveStations; // Multiple Clients vorhanden
        _tid = "multiple";
      }
    }

    public class TidObj
    {
      public string                                            _tid;
      public DateTime                                          _registered;
      public DateTime                                          _lastTimeChecked;
      public fenlaZo.IFenriZaServiceCallback _callBack;
      public int                                               _wtsSessionId;
      public string                                            _sessionName;
      public bool                                              _delete;   // set if we have to delete this entry
      /// <summary>
      /// Named mutex shared with other processes through its global name; it is opened, not
      /// created, so it must already exist.
      /// </summary>
      public System.Threading.Mutex                            _lockingMutexObj;

      public System.Threading.Mutex LockObj { get => _lockingMutexObj; }

      //-------------------------------------------
      public void OpenLockObj ()
      {
        string mutexName = string.Format ("Global\\lanlalix_{0}", _tid);
        // OpenExisting throws when no mutex with this name exists, so no TidObj can be built for a
        // TID whose mutex is absent. The Global prefix makes the name visible across Windows
        // sessions.
        _lockingMutexObj = System.Threading.Mutex.OpenExisting (mutexName);
        BRABENIA.App.Log.Debug (string.Format ("Mutex {0} created", mutexName));
      }

      //-------------------------------------------
      public bool DoLock (int timeSpan)
      {
        // timeSpan is the wait in milliseconds; false means the mutex was not acquired in time,
        // and DoUnLock must not follow.
        bool canLock = _lockingMutexObj.WaitOne (timeSpan);
        return canLock;
      }

      //-------------------------------------------
      public bool DoUnLock ()
      {
        // ReleaseMutex throws unless the calling thread owns the mutex, so this must follow a
        // successful DoLock on the same thread.
        _lockingMutexObj.ReleaseMutex ();
        return true;
      }

      //-------------------------------------------
      public TidObj (string tid, 
                     fenlaZo.IFenriZaServiceCallback callBack,
                     int wtsSessionId, 
                     string sessionName)
      {
        _tid = tid;
        _callBack = callBack;

        // Both times start at creation, so a new entry gets the full timeout before CheckTidsAlive
        // can drop it.
        _registered = DateTime.Now;
        _lastTimeChecked = DateTime.Now;

        _wtsSessionId = wtsSessionId;
        _sessionName = sessionName;

        OpenLockObj ();
      }

      //-------------------------------------------
      public bool isTid (string tid)
      {
        return (_tid == tid);
      }
    }

    public static List<TidObj>            _tidList = new List<TidObj>();

    //-------------------------------------------
    public static TidObj Register(string tid,
                               fenlaZo.IFenriZaServiceCallback callBack, 
                               int wtsSessionId,
                               string sessionName)
    {
      TidManager.CheckTidsAlive ();

      if (TidManager.GetTidObj(tid) != null)
      {
        // The existing entry is removed before the new one is built, so if the TidObj constructor
        // throws, the TID is left with no entry at all.
        TidManager.UnRegister (tid);
      }

      TidObj tidObj = new TidObj(tid, callBack, wtsSessionId, sessionName);      
      _tidList.Add(tidObj);

      return tidObj;
    }

    //-------------------------------------------
    public static void UnRegister(string tid)
    {
      TidManager.CheckTidsAlive ();

      for (int i=0; i < _tidList.Count; i++)
      {
        if (_tidList[i].isTid(tid))
        {
          _tidList.RemoveAt(i);
        }
      }
    }

    //-------------------------------------------
    public static TidObj GetTidObj(string tid)
    {
      for (int i = 0; i < _tidList.Count; i++)
      {
        if (_tidList[i].isTid(tid))
        {
          return _tidList[i];
        }
      }

      // Every miss dumps the whole list to the debug log, including the lookups RegisterTerminal
      // makes for a new TID.
      DumpTidListToLog();
      return null;
    }

    //-------------------------------------------
    public static TidObj GetTidObjForWtsSessionId(int wtsSessionId)
    {
      for (int i = 0; i < _tidList.Count; i++)
      {
        if (_tidList[i]._wtsSessionId == wtsSessionId)
        {
          return _tidList[i];
        }
      }

      DumpTidListToLog();
      return null;
    }


    //-------------------------------------------
    public static int CheckTidsAlive ()
    {
      int delCount = 0;

      // Loop backward through the List so that we can 
      // remove items during the iteration without skipping elements
      for (int i = _tidList.Count - 1; i >= 0; i--)
      {
        var tidObj = _tidList[i];

        try
        {
          // A successful IsAlive call over the client's callback channel counts as proof of life
          // and restarts the timeout clock.
          tidObj._callBack.IsAlive ();
          tidObj._lastTimeChecked = DateTime.Now;
          BRABENIA.App.Log.Debug (String.Format ("Checking tid: {0} - isAlive", tidObj._tid));
        }
        catch (Exception ex)
        {              
          TimeSpan ts = DateTime.Now - tidObj._lastTimeChecked;

          BRABENIA.App.Log.Debug (String.Format ("Checking tid: {0} - error", tidObj._tid));
          BRABENIA.App.Log.Debug (String.Format (" - error: {0}", ex.Message));
          BRABENIA.App.Log.Debug (String.Format (" - seconds since last check: {0}", ts));

          // Example: with a timeout of 30 seconds, an entry last confirmed 45 seconds ago is
          // removed when this call fails. One confirmed 10 seconds ago stays until a later failed
          // check passes the limit.
          if (ts.TotalSeconds > syroTra.ParameterManager.LANLALIX_TID_TIMEOUT)
          { 
            // remove it
            delCount++;
            _tidList.RemoveAt (i);
            BRABENIA.App.Log.Debug (String.Format (" -> killing TID {0} ({1}/{2} seconds)", tidObj._tid, ts.TotalSeconds, syroTra.ParameterManager.LANLALIX_TID_TIMEOUT));
          }
        }
      }

      return delCount;
    }

    //-------------------------------------------
    public static TidMode GetTidMode()
    {
      BRABENIA.App.Log.Info("TidManager.GetTidMode() - Start");

      int         protocolCountRemote = 0;
      int         protocolCountLocalConsole = 0;
      int         activeConsoleSessionId = -1;
      string      tidRemote = "";

      TidMode tidMode = new TidMode();

      // first check TIDs
      TidManager.CheckTidsAlive ();

      // look for param in registry
      string tidModeParam = syroTra.ParameterManager.GetParamTidMode ();

      // A non-empty configured value wins outright and is returned with status 0 without looking
      // at any session.
      if (tidModeParam != "")
      {
        BRABENIA.App.Log.Info (String.Format ("Using registry defined tidMode={0}", tidModeParam));
        tidMode._status = 0;
        tidMode._tid = tidModeParam;
        return tidMode;
      }

      activeConsoleSessionId = BRABENIA.SysInfo.GetActiveConsoleSessionId ();
      BRABENIA.App.Log.Debug (String.Format ("activeConsoleSessionId={0}", activeConsoleSessionId));

      BRABENIA.App.Log.Debug ("enumerating Sessions:");

      // analyze Sessions
      foreach (var item in _tidList)
      {
        BRABENIA.SysInfo.WtsSessionData wtsSessionData = BRABENIA.SysInfo.GetWtsSessionData (item._wtsSessionId);

        BRABENIA.App.Log.Debug (" - session:: prot=" + wtsSessionData._protocolType.ToString ());

        switch (wtsSessionData._protocolType)
        {
          case BRABENIA.SysInfo.WtsSessionData.ProtocolType.Console:
            protocolCountLocalConsole++;
            break;
          case BRABENIA.SysInfo.WtsSessionData.ProtocolType.Rdp:
          default:
            // Every protocol other than Console counts as remote; with several remote entries,
            // tidRemote holds the last one's TID.
            tidRemote = item._tid;
            protocolCountRemote++;
            break;
        }
      }

      // Example: console-only entries give the TID registered for the active console session with
      // status 0. One Rdp entry and no console entry give that Rdp TID. One Rdp plus one console
      // entry fall through to the final else.
      if (protocolCountRemote == 0)
      {
        // only console clients
        if (activeConsoleSessionId != -1)
        {
          var tidObj = GetTidObjForWtsSessionId (activeConsoleSessionId);
          if (tidObj != null)
          {
            // use "console" TID
            tidMode._tid = tidObj._tid;
            tidMode._status = 0;
          }
          else
          {
            tidMode._status = (int)syroTra.LanlalixException.EReason.TidNoActiveConsole;
          }
        }
        else
        {
          tidMode._status = (int)syroTra.LanlalixException.EReason.TidNoActiveConsole;
        }
      }
      else if (protocolCountRemote == 1 && protocolCountLocalConsole == 0)
      {
        // one clients (remmote)
        tidMode._status = 0;
        tidMode._tid    = tidRemote;
      }
      else
      {
        // Mixed or several sessions keep the default tid "multiple" with status -51.
        tidMode._status = (int)syroTra.LanlalixException.EReason.TidNoActiveStations;
      }

      // special case: no TIDs at all
      if (_tidList.Count == 0)
      {
        // An empty list reaches this point with TidNoActiveConsole from the branch above, and this
        // override replaces it with "none" and status 0.
        tidMode._status = 0; // single client
        tidMode._tid    = "none";
      }

      BRABENIA.App.Log.Info (String.Format ("TidManager.GetTidMode(tidMode={0}) - Stop", tidMode));
      return tidMode;
    }

    //-------------------------------------------
    public static int GetTidCountForProtocolType (BRABENIA.SysInfo.WtsSessionData.ProtocolType protocolType)
    {
      // Counts by each session's protocol as SysInfo reports it now, not by anything stored at
      // registration.
      int cnt = 0;

      // analyze Sessions
      foreach (var item in _tidList)
      {
        BRABENIA.SysInfo.WtsSessionData wtsSessionData = BRABENIA.SysInfo.GetWtsSessionData (item._wtsSessionId);

        if (protocolType == wtsSessionData._protocolType)
        {
          cnt++;
        }
      }

      return cnt;
    }

    //-------------------------------------------
    public static void DumpTidListToLog()
    {
      BRABENIA.App.Log.Debug("---------------------------------");
      BRABENIA.App.Log.Debug(String.Format("Dumping TID list ({0} items):", _tidList.Count));

      foreach (var item in _tidList)
      {
        BRABENIA.App.Log.Debug("------------");
        BRABENIA.SysInfo.WtsSessionData wtsSessionData = BRABENIA.SysInfo.GetWtsSessionData(item._wtsSessionId);
        BRABENIA.App.Log.Debug(String.Format(" + SessionID: {0}", wtsSessionData._sessionId));
        BRABENIA.App.Log.Debug(String.Format(" + UserName:  {0}", wtsSessionData._userName));
        BRABENIA.App.Log.Debug(String.Format(" + DomainName:{0}", wtsSessionData._domainName));
        BRABENIA.App.Log.Debug(String.Format(" + Protocol:  {0}", wtsSessionData._protocolType));
        BRABENIA.App.Log.Debug(String.Format(" + Protocol:  {0}", wtsSessionData._connectState));
      }

      BRABENIA.App.Log.Debug("---------------------------------");
    }

    //----------------------------------------------
    public static void Setup ()
    {
    }
  }

}

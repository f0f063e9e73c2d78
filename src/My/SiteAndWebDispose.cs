/*
 * Tracks SPSite and SPWeb objects per managed thread so they can be disposed later in one batch.
 * Add enqueues objects for the current thread. Dispose, called at the start of
 * UserControlWithAdditionalProperties.OnLoad, drains that thread's queues and passes them to
 * Shared.DisposeSiteAndWebs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;

namespace My
{
  public static class SiteAndWebDispose
  {
    /// <summary>
    /// Keyed by ManagedThreadId. Only dictionary access is locked; in this code each holder's
    /// queues are touched from their own thread.
    /// </summary>
    static Dictionary<int, SiteAndWebDisposeThread> mSitesAndWebsInThreads = new Dictionary<int, SiteAndWebDisposeThread>();
    /// <summary>
    /// Creates the queue holder on first use by a thread; the dictionary is locked, as request
    /// threads share it.
    /// </summary>
    static SiteAndWebDisposeThread SiteAndWebDisposeThreadCurrentThread { get { lock (mSitesAndWebsInThreads) { if (!mSitesAndWebsInThreads.Keys.Contains(Thread.CurrentThread.ManagedThreadId)) { mSitesAndWebsInThreads[Thread.CurrentThread.ManagedThreadId] = new SiteAndWebDisposeThread(); } return mSitesAndWebsInThreads[Thread.CurrentThread.ManagedThreadId]; } } }

    internal static void Add(params SPSite[] spSites)
    {
      Array.ForEach(spSites, it => { SiteAndWebDisposeThreadCurrentThread.mSPSites.Enqueue(it); });
    }

    internal static void Add(params SPWeb[] spWebs)
    {
      Array.ForEach(spWebs, it => { SiteAndWebDisposeThreadCurrentThread.mSPWebs.Enqueue(it); });
    }

    public static void Dispose()
    {
      try {
        SiteAndWebDisposeThreadCurrentThread.Dispose();
      } catch (Exception exception) {
        // Errors are logged with the thread id and not rethrown, so a disposal failure does not
        // propagate into the caller's load.
        Shared.LogOSWriteError("Dispose in thread '" + Thread.CurrentThread.ManagedThreadId + "'", exception);
      }
    }
  }

  class SiteAndWebDisposeThread
  {
    public Queue<SPSite> mSPSites = new Queue<SPSite>();
    public Queue<SPWeb> mSPWebs = new Queue<SPWeb>();

    public void Dispose()
    {
      // The queues are emptied into arrays before disposing, so they are clear even if
      // DisposeSiteAndWebs throws, and a later call will not pass the same objects again.
      var spSites = new List<SPSite>();
      var spWebs = new List<SPWeb>();
      while (mSPSites.Count > 0) {
        spSites.Add(mSPSites.Dequeue());
      }
      while (mSPWebs.Count > 0) {
        spWebs.Add(mSPWebs.Dequeue());
      }
      Shared.DisposeSiteAndWebs(spSites.ToArray(), spWebs.ToArray());
    }
  }
}

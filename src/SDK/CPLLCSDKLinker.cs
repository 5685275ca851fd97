/*
 * Keeps a remote link alive in two ways that share one lock and a generation counter. linkAgain
 * retries a link action through a back-off polling object, and linkInBackground runs keyed link
 * actions on a worker queue. Each key change, linkDone and Dispose raise the generation, so retry
 * callbacks and queued work from an older generation or key return without running. While a link
 * action runs, its thread and generation are recorded, so calls from inside a superseded action
 * are refused.
 */
using System;
using System.Threading;

using SOLNOTEC.Support;

namespace SOLNOTEC.SDK
{
/// <summary>
/// Keeps a driver's link to its peer, retrying it with back-off and relaying background link requests through a keyed queue
/// </summary>
public class CPLLCSDKLinker : IDisposable
{
	public CPLLCSDKLinker(object scope, string host, string module)
	{
		this.scope = scope;
		this.host = host;
		this.module = module;
	}

	/// <summary>
	/// A logging hook fired with key messages as the driver links and relinks
	/// </summary>
	public Func<Action<string>> console;

	/// <summary>
	/// The host is part of anything said to the log so that two of these drivers in one program tell themselves apart
	/// </summary>
	private readonly string host;

	/// <summary>
	/// The owning driver's scope. The retry polling and the link queue are created bound to it
	/// </summary>
	private readonly object scope;

	private readonly string module;

	private readonly object sync = new object();

	private SOLNOTECPolling polling;

	/// <summary>
	/// Raised by each key change and by abandon; a retry callback runs only if the token it
	/// captured still equals this value.
	/// </summary>
	private int generation;

	/// <summary>
	/// This field and linkGeneration hold the thread running a link action and the generation it
	/// started under, so a call made from inside a superseded action can be detected.
	/// </summary>
	private Thread linkThread;

	private int linkGeneration;

	private volatile bool disposed;

	private volatile string currentKey;

	private PCQueue<Tuple<string, Action>> queue;

	public Action<string, Exception> onException;

	private Action<string> log()
	{
		return console?.Invoke();
	}

	/// <summary>
	/// Say the link again through the retry polling, which runs the link action once it times out
	/// </summary>
	public void linkAgain(Action link)
	{
		this.log()?.Invoke(this.host + " linkAgain");
		lock (sync)
		{
			if (disposed)
			{
	return;
			}

			// A link action that was superseded while it ran may not schedule a new retry for
			// itself.
			if (ReferenceEquals(linkThread, Thread.CurrentThread) && linkGeneration != generation)
			{
	this.log()?.Invoke(this.host + " 'linkAgain' within the link action cannot say the link again synchronously. Abandoning our attempt to let the retry runner do it");
				return;
			}
			// Example: the token is captured as 3; if linkDone raises the generation to 4 before
			// the polling times out, runLink(link, 3) returns without calling link.
			var token = generation;
			var created = polling == null;
			if (created)
			{
				polling = new SOLNOTECPolling();
			polling.scope=this.scope;
			polling.onException=this.onException;
				polling.backoffMaximum = 900;
			}

			// Reassigned on every call, so the latest action and token replace earlier ones; Start
			// runs only for a newly created polling.
			polling.onTimedout = () => this.runLink(link, token);
			if (created)
			{
				polling.Start(60);
			}
			polling.Failed();
		}
	}

	public void linkDone()
	{
		this.log()?.Invoke(this.host + " linked");

		this.abandon(false);
	}

	/// <summary>
	/// Queue a link to run in the background. Requests for another key than the current one drop the running retry first
	/// </summary>
	public void linkInBackground(string key, Action link)
	{
		this.log()?.Invoke(this.host + " linkInBackground " + key);

		SOLNOTECPolling old = null;

		lock (sync)
		{
			if (disposed)
			{
	return;
			}

			if (ReferenceEquals(linkThread, Thread.CurrentThread) && linkGeneration != generation)
			{
	this.log()?.Invoke(this.host + " linkInBackground " + key + " within the link action cannot relink in the background on the link queue. Abandoning the request");
				return;
			}

			// A new key invalidates pending retries and queued work for the old key; the old
			// polling is disposed once the lock is released.
			if (key != currentKey)
			{
				generation++;
				// Keeps the running action current, so its own later calls are not refused as
				// stale.
				if (ReferenceEquals(linkThread, Thread.CurrentThread))
				{
					linkGeneration = generation;
				}

				old = polling;
				polling = null;
			}

			currentKey = key;

			if (queue == null)
			{
				// The ambient scope is swapped in only while the queue is built, and it is
				// restored even if construction throws.
				var ambient = SOLNOTECPolling.ambient;
				try
				{
					SOLNOTECPolling.ambient = this.scope;
					queue = new PCQueue<Tuple<string, Action>>(module + " linker", ThreadPriority.Normal, 100);
					queue.onDequeued = dequeued;
			queue.onException=this.onException;
				}
				finally
				{
					SOLNOTECPolling.ambient = ambient;
				}
			}

			if (!queue.TryEnqueue(Tuple.Create(key, link)))
			{
	this.log()?.Invoke(this.host + " linkInBackground " + key + " was not queued");
			}
		}

		old?.Dispose();
	}

	public bool isRetrying
	{
		get
		{
			lock (sync)
			{
				return polling != null;
			}
		}
	}

	public void Dispose()
	{
		this.log()?.Invoke(this.host + " Dispose");

		this.abandon(true);
	}

	public string linkedKey
	{
		get
		{
			return currentKey;
		}
	}

	private void runLink(Action link, int token)
	{
		this.log()?.Invoke(string.Format("{0} link {1}", this.host, token));
		lock (sync)
		{
			if (disposed)
			{
	return;
			}

			if (token != generation)
			{
	return;
			}

			linkThread = Thread.CurrentThread;
			linkGeneration = token;
		}

		try
		{
			if (null==link)
			{
	return;
			}

			link();
		}
		finally
		{
			lock (sync)
			{
				if (ReferenceEquals(linkThread, Thread.CurrentThread))
				{
					linkThread = null;
				}
			}
		}
	}

	private void dequeued(Tuple<string, Action> request) => handle(request.Item1, request.Item2);

	private void abandon(bool close)
	{
		this.log()?.Invoke(string.Format("{0} called abandon {1}", this.host, close));
		SOLNOTECPolling old;
		PCQueue<Tuple<string, Action>> q = null;
		lock (sync)
		{
			if (close)
			{
	disposed=true;
			}
			// Invalidates every token and queued request captured so far; close also sets
			// disposed, so later calls return at once.
			generation++;
			if (ReferenceEquals(linkThread, Thread.CurrentThread))
			{
				linkGeneration = generation;
			}
			old = polling;
			polling = null;
		if(close) { q =queue; queue=null; }
  }
		// Disposing and stopping happen after the lock is released, so the lock is not held while
		// these objects are called.
		old?.Dispose();
		q?.Stop(false);
	}

	private void handle(string key, Action link)
	{
		this.log()?.Invoke(this.host + " handle " + key);
		lock (sync)
		{
			// Example: requests keyed "a" then "b" queued back to back leave currentKey as "b", so
			// "a" is discarded here and only "b" runs; two requests with the same key both run.
			if (disposed || key != currentKey)
			{
				this.log()?.Invoke(this.host + " handle " + key + " discarded as a later linkInBackground has intervened, now keyed by " + currentKey);
				return;
			}
			linkThread = Thread.CurrentThread;
			linkGeneration = generation;
		}

		try
		{
			if (null==link)
			{
	return;
			}

			link();
		}
		finally
		{
			lock (sync)
			{
				if (ReferenceEquals(linkThread, Thread.CurrentThread))
				{
					linkThread = null;
				}
			}
		}
	}
}
}

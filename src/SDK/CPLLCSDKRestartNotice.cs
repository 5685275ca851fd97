/*
 * Shows a restart notice at most once per instance and keeps retrying its delivery. addAttributes
 * registers the display switch and argument parameters on the owner. notify reads them, fills
 * empty first and second arguments with defaults, turns them into the pending message through
 * build and hands it to enqueue. send is told about each delivery: the pending notice is cleared
 * on success or retried by timer on failure, and a successful delivery of any other message queues
 * the pending one again.
 */
using System;

using SOLNOTEC.Support;

namespace SOLNOTEC.SDK
{
public class CPLLCSDKRestartNotice : IDisposable
{
	public CPLLCSDKRestartNotice(ICPLLCOwner owner, Func<string[], bool> enqueue, Func<string[],string[]> build)
	{
		this.owner = owner;
		this.enqueue = enqueue;
		this.build = build;
	}
	public Action<string> onConsole
	{
		get
		{
			// The hook is returned only while the owner reports testing or when there is no owner,
			// because false==null is false.
			if(false==owner?.isTesting)
	{
	return null;
	}
			return console;
		}
		set
		{
	console=value;
		}
	}

	public void Dispose()
	{
		this.onConsole?.Invoke("restart notice disposed");
		lock (sync)
		{
			disposed = true;
			var current = timer;
			if (current == null)
			{
	return;
			}

			current.Dispose();
		}
	}

	/// <summary>
	/// Adds the display switch and the parameters of the notice to the owner's attributes
	/// </summary>
	/// <param name="parameters">
	/// The parameters of the notice; at least two are kept
	/// </param>
	/// <param name="example">
	/// An example shown to the user
	/// </param>
	/// <param name="what">
	/// Describes what the notice is about
	/// </param>
	public void addAttributes(string[] parameters, string example, string what = "a message")
	{
		this.onConsole?.Invoke(string.Format("Creating attributes for {0} parameters", parameters?.Length));

		// At least two arguments are always read back, because notify gives the first two
		// defaults.
		parameterCount = Math.Max(2, parameters == null ? 0 : parameters.Length);

		owner.Configuration.addBoolean("display", "Display Notice", "If checked, displays " + what + " when the system is operating normally.", false, false, false);

		owner.Configuration.addParameters("arguments", "Arguments", parameters, example, string.Empty, false);
	}

	public void notify()
	{
		onConsole?.Invoke(string.Format("notify, notified before {0}", notified));

		try
		{
			// Set before the display check, so a notice that is switched off or fails is never
			// tried again by this instance.
			if (notified)
			{
	return;
			}

			notified = true;

			if (!owner.Configuration.getBool("display"))
			{
	return;
			}

			var values = owner.Configuration.getParameters("arguments", Math.Max(2, parameterCount));

			if (0==values[0].Length)
			{
				values[0] = "Account Linking";
			}
			if (0==values[1].Length)
			{
				values[1] = "The server is temporarily unavailable.";
			}

			pending = build?.Invoke(values);

			trySend();
		}
		catch (Exception e)
		{
			onException?.Invoke("notify", e);
		}
	}

	public bool send(string[] values, Func<string[],bool> deliver)
	{
		this.onConsole?.Invoke("send notice " + (values == null ? null : values[0]));

		try
		{
			// Reference comparison: only the exact array built by notify counts as the notice.
			var sent = values == pending;
			if (sent)
			{
				lock (sync)
				{
					// Cleared before delivery, so trySend may queue the notice again after a
					// failure.
					queued = false;
				}
			}

			var delivered = deliver(values);

			if (sent && delivered)
			{
				pending = null;
			}
			else
			{
				if (sent)
				{
					scheduleRetry();
				}
				else
				{
					// Another message got through, so the pending notice is queued again.
					if (delivered && pending != null)
					{
						trySend();
					}
				}
			}

			return delivered;
		}
		catch (Exception e)
		{
			onException?.Invoke("send", e);
		}

		return false;
	}

	/// <summary>
	/// The trimmed value at the index, or an empty string where there is none
	/// </summary>
	public static string value(string[] values, int index)
	{
		if (values == null || index >= values.Length)
		{
	return string.Empty;
		}

		return (values[index] ?? string.Empty).Trim();
	}

	/// <summary>
	/// Queues the pending notice unless it is already queued or the notice is disposed
	/// </summary>
	private void trySend()
	{
		onConsole?.Invoke("trySend");

		try
		{
			lock (sync)
			{
				if (null==pending||queued||disposed)
				{
	return;
				}

				// A false result leaves queued unset, so a later trySend tries to enqueue again.
				queued = enqueue(pending);
			}
		}
		catch (Exception e)
		{
			onException?.Invoke("trySend", e);
		}
	}

	/// <summary>
	/// Retries the pending notice after a minute, at most sixty times
	/// </summary>
	private void scheduleRetry()
	{
		this.onConsole?.Invoke(string.Format("scheduleRetry {0}", retries));

		lock (sync)
		{
			timer?.Dispose();

			// The counter rises even on a rejected call: retries 1 to 60 each set a timer, while
			// the 61st returns with the old timer already disposed.
			if (disposed || ++retries > 60)
			{
	return;
			}

			timer = new SOLNOTECTimer(new SOLNOTECTimer.onElapsed(this.trySend), 60d, false, false);
		}
	}

	private readonly object sync = new object();
	private Action<string> console;
	public Action<string, Exception> onException;
	private readonly ICPLLCOwner owner;
	private readonly Func<string[], bool> enqueue;
	private readonly Func<string[],string[]> build;
	private int parameterCount;
	private bool notified;
	private string[] pending;
	private bool queued;
	private SOLNOTECTimer timer;
	private int retries;
	private volatile bool disposed;
}
}

using System.Net.Sockets;
using System.Text;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Rig {
	public interface IRigConnection : IDisposable {
		string Name { get; }

		bool IsConnected { get; }

		void Connect();

		long? GetFrequency();

		bool SetFrequency(long hz);

		bool SetMode(RigCwMode mode);

		/// <summary>
		/// Backends that do not override these report an unsupported operation as false or null
		/// instead of throwing.
		/// </summary>
		bool SetSplit(bool on) => false;
		bool SetSplitFrequency(long hz) => false;
		long? GetSplitFrequency() => null;
		string? GetModeName() => null;

		bool? GetSplit() => null;

		public int? GetStrength() => null;
	}

	public abstract class TcpRigConnection(string host, int port) : IRigConnection {
		private readonly string _host = host;
		private readonly int _port = port;
		protected TcpClient? Client;
		protected NetworkStream? Stream;
		private bool _late;
		private int _lateLines;
		public abstract string Name { get; }

		// Per-exchange read timeout (also the connect and send deadline).
		public int TimeoutMs { get; set; } = 1000;
		public abstract long? GetFrequency();
		public abstract bool SetFrequency(long hz);
		public abstract bool SetMode(RigCwMode mode);

		private DateTime _lastDone = DateTime.MinValue;

		/// <summary>Opt-in floor (ms) between consecutive exchanges on this
		/// connection. Zero (default) means no added gap.</summary>
		public int MinGapMs { get; set; }

		/// <summary>Indeterminate markers found (and drained) so far this session.
		/// Diagnostic only: a well-behaved backend should keep this at zero.</summary>
		public int LateDrains { get; private set; }

		/// <summary>True when an exchange timed out and its response may still be
		/// in flight. The next Send drains it first so the late answer is taken
		/// for neither this command's reply nor the next one's.</summary>
		public bool Pending => _late;

		public bool IsConnected => (Client?.Connected ?? false) && Stream != null;

		public void Connect() {
			// Reconnecting always drops any previous socket first.
			Dispose();
			var c = new TcpClient { NoDelay = true };
			var async = c.BeginConnect(_host, _port, null, null);
			// BeginConnect plus a wait bounds the connect by TimeoutMs. On expiry the half-open
			// client is closed before throwing.
			if (!async.AsyncWaitHandle.WaitOne(TimeoutMs)) {
				c.Close();
				throw new IOException($"{_host}:{_port} is not responding");
			}
			// Completes the connect and surfaces failures such as a refused connection.
			c.EndConnect(async);
			c.ReceiveTimeout = TimeoutMs;
			c.SendTimeout = TimeoutMs; // blocking writes get a deadline too
			Client = c;
			Stream = c.GetStream();
		}

		protected void Send(string s) {
			if (Stream == null) throw new IOException("not connected");
			// Discard anything still queued from a previous reply before writing.
			// A timed-out round trip must not leave its answer behind to be read
			// as the next command's reply.
			var junk = new byte[1024];
			while (Stream.DataAvailable)
				if (Stream.Read(junk, 0, junk.Length) <= 0) break;
			if (_late) DrainLate();
			// MinValue means no exchange has finished yet, so the first command is not delayed.
			// For example, with MinGapMs 50 and the last exchange 20 ms ago, it sleeps 30 ms.
			if (MinGapMs > 0 && _lastDone != DateTime.MinValue) {
				// Rounding up ensures the pause never falls short of the gap.
				int wait = (int)Math.Ceiling(
					(_lastDone.AddMilliseconds(MinGapMs) - DateTime.UtcNow).TotalMilliseconds);
				if (wait > 0) Thread.Sleep(wait);
			}
			var data = Encoding.ASCII.GetBytes(s);
			Stream.Write(data, 0, data.Length);
		}

		/// <summary>Reads every line owed by an exchange that timed out, until the
		/// owed-line count is spent or the read deadline passes, then keeps reading
		/// until the backend has been quiet for one grace interval. Only the 0x0A
		/// bytes count as lines. Ends the indeterminate marker.</summary>
		private void DrainLate() {
			var s = Stream!;
			var buf = new byte[1024];
			_late = false;
			LateDrains++;

			// First absorb the owed lines (or a bounded wait for them to start).
			var deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
			// The owed count decrements per line feed, however the backend
			// packetizes them; a reply starting with RPRT ends the wait.
			int owed = Math.Max(1, _lateLines);
			var head = new StringBuilder();
			while (owed > 0 && DateTime.UtcNow < deadline) {
				if (s.DataAvailable) {
					int n = s.Read(buf, 0, buf.Length);
					if (n <= 0) break;
					// Only a short prefix is kept, enough to test whether the reply starts with
					// RPRT.
					if (head.Length < 8) head.Append(Encoding.ASCII.GetString(buf, 0, Math.Min(n, 8)));
					for (int i = 0; i < n; i++) if (buf[i] == '\n') owed--;
					if (head.ToString().StartsWith("RPRT", StringComparison.Ordinal)) owed = Math.Min(owed, 0);
				} else Thread.Sleep(5);
			}
			// Then keep reading during a quiet grace window.
			var quiet = DateTime.UtcNow.AddMilliseconds(30);
			while (DateTime.UtcNow < quiet) {
				if (s.DataAvailable) {
					if (s.Read(buf, 0, buf.Length) <= 0) break;
					quiet = DateTime.UtcNow.AddMilliseconds(30);
				} else Thread.Sleep(5);
			}
			// A drain counts as an exchange for MinGapMs spacing.
			_lastDone = DateTime.UtcNow;
		}

		/// <summary>Absorbs any indeterminate exchange's late response now, without
		/// waiting for a follow-up command.</summary>
		public void DrainPending() {
			if (_late && Stream != null) DrainLate();
		}

		/// <summary>Reads until <paramref name="complete"/> is satisfied or the
		/// read deadline passes. On any timeout the exchange is marked indeterminate
		/// and its still-owed lines are drained by a later caller (see Pending).</summary>
		protected string? Receive(Func<string, bool> complete, int lines = 1) {
			if (Stream == null) return null;
			var sb = new StringBuilder();
			var buf = new byte[512];
			var deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
			while (DateTime.UtcNow < deadline) {
				int n;
				try { n = Stream.Read(buf, 0, buf.Length); }
				catch (IOException) { Late(sb, lines); return null; } // timed out: drain it later
				// A zero-byte read means the peer closed. Disposing makes IsConnected false.
				if (n <= 0) { Dispose(); return null; } // connection broken or closed
				sb.Append(Encoding.ASCII.GetString(buf, 0, n));
				// The predicate sees all accumulated text because one reply can span several
				// reads.
				if (complete(sb.ToString())) { _lastDone = DateTime.UtcNow; return sb.ToString(); }
			}
			Late(sb, lines);
			return null;
		}

		private void Late(StringBuilder partial, int lines) {
			_late = true;
			// Spacing is also measured from a timed-out exchange.
			_lastDone = DateTime.UtcNow;
			// Lines that were already counted in the partial read must not be
			// waited for twice.
			int seen = 0;
			for (int i = 0; i < partial.Length; i++) if (partial[i] == '\n') seen++;
			// For example, 3 expected lines with 1 already seen leaves 2 owed. The count is never
			// below 1.
			_lateLines = Math.Max(1, lines - seen);
		}

		public void Dispose() {
			// Each step is guarded separately so a failing stream dispose still lets the client
			// close. Both fields are cleared regardless.
			try { Stream?.Dispose(); } catch (Exception ex) { ZbLog.Ignored("RigControl.Dispose", ex); }
			try { Client?.Close(); } catch (Exception ex) { ZbLog.Ignored("RigControl.Dispose", ex); }
			Stream = null;
			Client = null;
		}
	}
}

using DaldeLia.Core.Rig;

namespace DaldeLia.Core.Rig {

	/// <summary>Paragon receiver state to restore (frequency, mode, VFO) and the
	/// exact re-key a restore needs: optionally clear the CI-V ticker text, clear
	/// ham-it-up, then put the receiver back. One bounded pass at the end of a run.</summary>
	public static class ParagonRestore {
		/// <summary>A stuck/wedged CAT port must never be able to block the
		/// radio's own shutdown path. This is the default whole-pass budget.</summary>
		public const int TimeoutMs = 1500;

		/// <summary>False: the Paragon's ham-it-up tag cannot be read back over
		/// CI-V, so the tag only ever goes one way (cleared, see
		/// <see cref="ClearTagFrame"/>).</summary>
		public const bool TagTextQueryable = false;

		/// <summary>The ham-it-up tag clear frame.</summary>
		public static byte[] ClearTagFrame() => CivTagProtocol.ClearFrame();

		/// <summary>The ticker text clear frame.</summary>
		public static byte[] ClearTickerFrame() => CivTickerProtocol.ClearFrame();

		/// <summary>The exact, ordered re-key a restore requires. <c>clearTicker</c>
		/// controls whether the ticker text is cleared first.</summary>
		public static IReadOnlyList<string> Plan(State s, bool clearTicker = true) {
			var cmds = new List<string>();
			// Relinquish the text surface FIRST (if the ticker is up), before VFO,
			// split, mode and frequency are put back.
			if (clearTicker) cmds.Add(CivTagProtocol.SendRaw(ClearTickerFrame()));
			// Paragon-only ham-it-up: always clear the tag.
			cmds.Add(CivTagProtocol.SendRaw(ClearTagFrame()));
			// The guard keeps this harmless if a caller ever hands us an unknown VFO.
			if (s.Vfo is 'A' or 'B') cmds.Add(CivTagProtocol.SendRaw(CivSplit.Frame([0x07, (byte)(s.Vfo == 'A' ? 0 : 1)])));
			// A null Split means the state is unknown, so split is left as it is.
			if (s.Split is { } on) cmds.Add(CivTagProtocol.SendRaw(CivSplit.Frame([0x0F, (byte)(on ? 1 : 0)])));
			// Set mode BEFORE frequency.
			if (!string.IsNullOrWhiteSpace(s.ModeName))
				cmds.Add(CivSplit.SetMode(s.ModeName.Trim(), s.PassbandHz ?? 0));
			// A null or non-positive frequency skips the frequency step and leaves the receiver's
			// current frequency.
			if (s.FrequencyHz is { } f and > 0) cmds.Add(CivSplit.SetFreq(f));
			return cmds;
		}

		/// <summary>Executes the plan through an injected send rather than a
		/// hard-wired socket. Bounded in two ways: each exchange gets a shrinking
		/// per-step timeout, and the loop checks a whole-pass budget between steps.</summary>
		public static Result Apply(State s, Func<string, int, string> send, bool clearTicker = true, int timeoutMs = TimeoutMs) {
			var sent = new List<string>();
			var sw = System.Diagnostics.Stopwatch.StartNew();
			// A zero or negative timeout is clamped to 1 ms, so the first step is usually still
			// attempted rather than the pass timing out before anything is sent.
			int budget = Math.Max(1, timeoutMs);
			try {
				foreach (var cmd in Plan(s, clearTicker)) {
					// The budget is rechecked before every step. Once it is spent, the remaining
					// commands are never sent, and Sent lists only what went out.
					int remaining = budget - (int)sw.ElapsedMilliseconds;
					if (remaining <= 0) return new Result(sent, TimedOut: true, (int)sw.ElapsedMilliseconds, null);
					// The reply is ignored. Each step only needs to complete within the remaining
					// time.
					send(cmd, remaining);
					// A command is recorded only after send returns, so a command whose send threw
					// is not listed.
					sent.Add(cmd);
				}
				return new Result(sent, TimedOut: false, (int)sw.ElapsedMilliseconds, null);
			} catch (Exception ex) {
				// Any failure ends the pass with the message kept. TimedOut is true only when the
				// budget was also exhausted by then.
				return new Result(sent, TimedOut: sw.ElapsedMilliseconds >= budget, (int)sw.ElapsedMilliseconds, ex.Message);
			}
		}

		/// <summary>Captures the controller's live Paragon state, or null when there is
		/// nothing trustworthy to restore to (not CI-V, not connected, frequency or
		/// VFO not yet decoded). Never throws.</summary>
		public static State? TryCapture(RigController? c) =>
			c is { Civ3: true, Connected: true, FrequencyHz: { } f and > 0, ActiveVfo: { } v }
				? new State(f, c.LastModeName, c.LastPassbandHz, c.SplitOn, v, c.TagLed, c.VfoAHz, c.VfoBHz)
				: null;

		public sealed record State(long? FrequencyHz, string? ModeName, int? PassbandHz, bool? Split, char? Vfo, bool? TagLed, long? VfoAHz = null, long? VfoBHz = null);

		public sealed record Result(IReadOnlyList<string> Sent, bool TimedOut, int ElapsedMs, string? Error);
	}
}

using System;

namespace CyreTra.Core.Adapter;

/// <summary>
/// The state of one CAD registration attempt on a connection. Transport trouble before a
/// confirmation returns the attempt to <c>Pending</c> (retry), a <c>Duplicate</c> or
/// <c>TerminalFailed</c> verdict ends it, and a <c>Committed</c> binding is never retargeted to
/// another document.
/// </summary>
public enum CadRegistrationState
{
    /// <summary>Not armed yet; <see cref="CadRegistrationAttempt.Authorize"/> moves it to <c>Pending</c>.</summary>
    NotAuthorized,
    /// <summary>Registration armed but not sent yet — a send is due.</summary>
    Pending,
    /// <summary>One <c>register_cad_session</c> is on the wire.</summary>
    Sent,
    /// <summary>A confirmation says another CAD already owns this file.</summary>
    Duplicate,
    /// <summary>An explicit terminal non-retry decision, such as an operator cancel.</summary>
    TerminalFailed,
    /// <summary>Desktop confirmed the exact document; the binding may not regress.</summary>
    Committed,
}

/// <summary>Verdict of <see cref="CadRegistrationAttempt.AcceptBackendReady"/> for one confirmation.</summary>
public enum BackendReadyOutcome
{
    /// <summary>First confirmation for the attempt — the binding is now committed.</summary>
    Committed = 1,
    /// <summary>A redelivery of the confirmation already committed — same-document no-op.</summary>
    DuplicateNoOp = 2,
    /// <summary>A different document (or no document at all) — ignored; the binding is not retargeted.</summary>
    Ignored = 0,
}

/// <summary>
/// The registration state for one connection. Every transition happens under a lock and only
/// mutates this attempt's own fields.
/// </summary>
public sealed class CadRegistrationAttempt
{
    /// <summary>How long to wait for Desktop's confirmation before treating the attempt as unconfirmed.</summary>
    public const int RegistrationTimeoutMs = 60_000;

    /// <summary>
    /// Guards every field below; each property and transition takes it, so a read never sees a
    /// half-applied transition.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Defaults to NotAuthorized, so a plain constructor yields an unarmed attempt; use
    /// Authorized() for one that is ready to send.
    /// </summary>
    private CadRegistrationState _state;
    /// <summary>
    /// Set only together with _committedDocumentGuid, by the first accepted confirmation, and never
    /// cleared afterwards.
    /// </summary>
    private string? _committedSessionId;
    private string? _committedDocumentGuid;

    public CadRegistrationState State
    {
        get { lock (_lock) return _state; }
    }

    /// <summary>The session id the committed <c>backend_ready</c> carried (nullable).</summary>
    public string? CommittedSessionId
    {
        get { lock (_lock) return _committedSessionId; }
    }

    /// <summary>The committed binding's document GUID.</summary>
    public string? CommittedDocumentGuid
    {
        get { lock (_lock) return _committedDocumentGuid; }
    }

    /// <summary>
    /// True exactly when a confirmation was committed, since the document GUID is the one field a
    /// commit always sets non-empty.
    /// </summary>
    public bool HasCommittedBinding
    {
        get { lock (_lock) return _committedDocumentGuid != null; }
    }

    /// <summary>Registration is pending and no verdict has landed yet — a send is due.</summary>
    public bool ShouldSendRegister
    {
        get { lock (_lock) return _state == CadRegistrationState.Pending; }
    }

    /// <summary>
    /// The attempt should not send again: it is committed, a duplicate, or terminally failed.
    /// Transport trouble leaves the attempt <c>Pending</c> instead.
    /// </summary>
    public bool IsTerminal
    {
        get
        {
            lock (_lock)
                return _state == CadRegistrationState.Committed
                    || _state == CadRegistrationState.Duplicate
                    || _state == CadRegistrationState.TerminalFailed;
        }
    }

    /// <summary>
    /// Arm a fresh attempt: moves it from <see cref="CadRegistrationState.NotAuthorized"/> to
    /// <see cref="CadRegistrationState.Pending"/>. <c>false</c> when it was already armed or ended.
    /// </summary>
    public bool Authorize()
    {
        lock (_lock)
        {
            if (_state != CadRegistrationState.NotAuthorized)
                return false;
            _state = CadRegistrationState.Pending;
            return true;
        }
    }

    /// <summary>Claim the send for this attempt. <c>false</c> means another path already claimed the one send.</summary>
    public bool MarkSent()
    {
        lock (_lock)
        {
            // Only one caller can move Pending to Sent; a second concurrent sender sees Sent and
            // backs off, so at most one register is on the wire.
            if (_state != CadRegistrationState.Pending)
                return false;
            _state = CadRegistrationState.Sent;
            return true;
        }
    }

    /// <summary>
    /// The confirmation wait expired without a verdict. Returns to
    /// <see cref="CadRegistrationState.Pending"/> — unconfirmed is not a failure.
    /// </summary>
    public bool MarkRegistrationTimedOut()
    {
        lock (_lock)
        {
            // Only a Sent attempt can time out; a verdict that already landed (Committed,
            // Duplicate, TerminalFailed) stays put.
            if (_state != CadRegistrationState.Sent)
                return false;
            _state = CadRegistrationState.Pending;
            return true;
        }
    }

    /// <summary>
    /// The connection dropped or <c>register_cad_session</c> failed to enqueue before any
    /// verdict landed. Returns to <c>Pending</c> so a fresh connection can send again.
    /// </summary>
    public bool MarkTransportLost()
    {
        lock (_lock)
        {
            // Same guard as the timeout: a connection lost after a verdict must not reopen a
            // finished attempt.
            if (_state != CadRegistrationState.Sent)
                return false;
            _state = CadRegistrationState.Pending;
            return true;
        }
    }

    /// <summary>
    /// Record a duplicate verdict for a <c>Pending</c> or <c>Sent</c> attempt. Any other state
    /// returns <c>false</c> and leaves the attempt untouched.
    /// </summary>
    public bool MarkDuplicate()
    {
        lock (_lock)
        {
            if (_state != CadRegistrationState.Pending && _state != CadRegistrationState.Sent)
                return false;
            _state = CadRegistrationState.Duplicate;
            return true;
        }
    }

    /// <summary>
    /// Absorb Desktop's explicit <c>terminal_failed</c> verdict. Only a <c>Pending</c> or
    /// <c>Sent</c> attempt changes; a committed or already-terminal attempt keeps its state.
    /// </summary>
    public bool MarkTerminalFailed()
    {
        lock (_lock)
        {
            if (_state != CadRegistrationState.Pending && _state != CadRegistrationState.Sent)
                return false;
            _state = CadRegistrationState.TerminalFailed;
            return true;
        }
    }

    /// <summary>
    /// Operator cancel: terminal non-retry for a <c>Pending</c> or <c>Sent</c> attempt. No-op
    /// otherwise. Mutates only this attempt's fields.
    /// </summary>
    public bool Cancel()
    {
        lock (_lock)
        {
            var state = _state;
            // Same rule as MarkTerminalFailed, so a cancel cannot undo a commit or a duplicate
            // verdict.
            if (state is not (CadRegistrationState.Pending or CadRegistrationState.Sent))
                return false;
            _state = CadRegistrationState.TerminalFailed;
            return true;
        }
    }

    /// <summary>
    /// Apply Desktop's bridge-ready confirmation for this attempt: commit the document-identity
    /// binding once, treat a redelivery of the SAME document as a no-op, and ignore any
    /// confirmation naming a different document (or none). A confirmation arriving before local
    /// arming is accepted too.
    /// </summary>
    public BackendReadyOutcome AcceptBackendReady(string? sessionId, string? documentGuid)
    {
        // Checked outside the lock because it reads only the argument; an empty GUID can never
        // commit, so HasCommittedBinding stays tied to a real document.
        if (string.IsNullOrEmpty(documentGuid))
            return BackendReadyOutcome.Ignored;
        lock (_lock)
        {
            switch (_state)
            {
                // NotAuthorized also commits, so a confirmation that races ahead of Authorize is
                // not lost.
                case CadRegistrationState.NotAuthorized:
                case CadRegistrationState.Pending:
                case CadRegistrationState.Sent:
                    _committedSessionId = sessionId;
                    _committedDocumentGuid = documentGuid;
                    _state = CadRegistrationState.Committed;
                    return BackendReadyOutcome.Committed;
                case CadRegistrationState.Committed:
                    // Ordinal match on the GUID only; a redelivery with a different session id
                    // still counts as a no-op and keeps the first session id.
                    return string.Equals(_committedDocumentGuid, documentGuid, StringComparison.Ordinal)
                        ? BackendReadyOutcome.DuplicateNoOp
                        : BackendReadyOutcome.Ignored;
                // Duplicate and TerminalFailed never turn into a commit, even if a confirmation
                // arrives later.
                default:
                    return BackendReadyOutcome.Ignored;
            }
        }
    }

    /// <summary>A new attempt that is already armed for sending.</summary>
    public static CadRegistrationAttempt Authorized()
    {
        var attempt = new CadRegistrationAttempt();
        // A fresh attempt is always NotAuthorized, so this Authorize always succeeds and its
        // result can be ignored.
        attempt.Authorize();
        return attempt;
    }
}

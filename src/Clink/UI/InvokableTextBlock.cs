using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace Clink.UI;

/// <summary>A TextBlock that UI Automation exposes as an invokable button;
/// invoking it raises the Invoked event on the dispatcher.</summary>
public class InvokableTextBlock : TextBlock
{
    /// <summary>Raised when the text is invoked through UI Automation.</summary>
    public event EventHandler? Invoked;

    /// <summary>
    /// Called only through the dispatcher, so handlers run on the UI thread.
    /// </summary>
    internal void RaiseInvoked() => Invoked?.Invoke(this, EventArgs.Empty);

    protected override AutomationPeer OnCreateAutomationPeer() => new InvokablePeer(this);

    sealed class InvokablePeer : TextBlockAutomationPeer, IInvokeProvider
    {
        readonly InvokableTextBlock _owner;

        public InvokablePeer(InvokableTextBlock owner) : base(owner) => _owner = owner;

        /// <summary>
        /// Reporting the Invoke pattern is what lets screen readers treat the text as a button.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;

        /// <summary>
        /// Queued rather than raised at once, so handlers do not run inside the UI Automation call.
        /// </summary>
        public void Invoke() => _owner.Dispatcher.BeginInvoke((Action)_owner.RaiseInvoked);
    }
}

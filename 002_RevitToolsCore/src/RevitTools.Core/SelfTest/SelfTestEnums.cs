namespace RevitTools.Core.SelfTest
{
    /// <summary>Where a checklist step stands in a self-test run.</summary>
    public enum CheckStatus { Pass, Fail, NotRun }

    /// <summary>What opened without a person: a Win32 message box, or any other dialog (told by its id).</summary>
    public enum DialogKind { MessageBox, Dialog }

    /// <summary>The buttons the self-test may press.</summary>
    public enum DialogAnswer { Ok, Cancel, No, Close, Abort }
}

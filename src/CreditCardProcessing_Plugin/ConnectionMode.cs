namespace CreditCardProcessing_Plugin
{
    /// <summary>
    /// Which gateway environment a call goes to: Test the sandbox, Live the production servers.
    /// </summary>
    public enum ConnectionMode
    {
        Test,
        Live
    }
}

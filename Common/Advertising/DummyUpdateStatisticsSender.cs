namespace Common.Advertising
{
    /// <summary>
    /// A statistics sender that sends nothing.
    /// </summary>
    public class DummyUpdateStatisticsSender : IUpdateStatisticsSender
    {
        /// <summary>
        /// Does nothing.
        /// </summary>
        public void SendEventUpdateClickedWhenShowCount(int count)
        {
        }
    }
}

namespace Common.Advertising
{
    /// <summary>
    /// Reports what the user does with the update offer.
    /// </summary>
    public interface IUpdateStatisticsSender
    {
        /// <summary>
        /// The update button was clicked after the offer had been shown the given number of times.
        /// </summary>
        void SendEventUpdateClickedWhenShowCount(int count);
    }
}

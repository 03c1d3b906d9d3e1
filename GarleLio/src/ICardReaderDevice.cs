namespace GarleLio
{
    /// <summary>
    /// Representa un dispositivo lector de tarjetas.
    /// </summary>
    public interface ICardReaderDevice : IDevice
    {
        /// <summary>
        /// This returns an unsigned 32-bit value, while ReadLastCardScanNumber returns its number
        /// as a string.
        /// </summary>
        uint ReadCard();

        /// <summary>
        /// Spins a cardscan, calling a different delegate for each state.
        /// </summary>
        void CardScan();

        /// <summary>
        /// Gets last card scan state.
        /// </summary>
        /// <returns>-1 if error, otherwise state</returns>
        int GetCardScanState();

        /// <summary>
        /// Cancels last card scan and releases all calls to CardScan.
        /// </summary>
        void CancelCardScan();

        /// <summary>
        /// Reads de las card scanned.
        /// </summary>
        /// <returns>Device number</returns>
        string ReadLastCardScanNumber();
    }
}

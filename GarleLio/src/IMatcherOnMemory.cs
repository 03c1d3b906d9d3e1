namespace GarleLio
{
    /// <summary>
    /// Represents a matching device whose database is local.
    /// </summary>
    public interface IMatcherOnMemory : IDevice
    {
        /// <summary>
        /// Returns a value that indicates whether two templates match well or not.
        /// </summary>
        /// <param name="template1">One of the fingerprint templates.</param>
        /// <param name="template2">One of the fingerprint templates.</param>
        /// <returns>True if the two parameters represent the same fingerprint.</returns>
        bool Verify(string template1, string template2);

        /// <summary>
        /// Returns a value greater than -1 if a matching fingerprint found in the
        /// array given as parameter; -1 otherwise.
        /// </summary>
        /// <param name="templateToIdentify">The fingerprint template to match.</param>
        /// <param name="templateDB">The template set to search a match.</param>
        /// <returns>The index of the fingerprint in the array given as parameter; -1 otherwise.</returns>
        int Identify(string templateToIdentify, string[] templateDB);
    }
}

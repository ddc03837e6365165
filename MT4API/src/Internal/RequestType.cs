namespace MT4API.Internal
{
    /// <summary>
    /// Codes of what a client sends; requestType gives the expert the code of the current request.
    /// OnQuote also goes the other way: the server tells of a new quote, and the client answers
    /// with it once its handlers have returned.
    /// </summary>
    public enum RequestType
    {
        Open = 1,
        Time = 2,
        Volume = 3,
        OnQuote = 4
    }
}

namespace ZenteVik.Meeting
{
    /// <summary>
    /// Base of the requests that ask the Web API for data.
    /// </summary>
    public class BaseRequest
    {
    }

    /// <summary>
    /// Base of the requests that hand the Web API data to process.
    /// </summary>
    public class ProcessRequest
    {
    }

    /// <summary>
    /// Base of the Web API's answers.
    /// </summary>
    public class ProcessResponse
    {
    }
}

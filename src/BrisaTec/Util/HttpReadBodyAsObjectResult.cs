/*
 * Bundles a raw HttpWebResponse with its body both as text and as a value of type T, filled in by
 * the constructor.
 */
namespace BrisaTec.Util {
    public class HttpReadBodyAsObjectResult<T>
    {
        public System.Net.HttpWebResponse Response;
        public T Body;
        public string BodyText;

        public HttpReadBodyAsObjectResult(System.Net.HttpWebResponse response, T body, string bodyText)
        {
            Response = response;
            Body = body;
            BodyText = bodyText;
        }
    }
}

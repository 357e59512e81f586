/*
 * Pairs a public integer Status with a message list that the constructor creates empty.
 */
namespace RENVITIX.Common
{
    using System.Collections.Generic;

    public class ResponseMessage
    {
        public int Status;
        public List<string> message;
        public ResponseMessage()
        {
            message = new List<string>();
        }
    }
}

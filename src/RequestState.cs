/*
 * Carries one asynchronous download across its callbacks: the request and response, the read
 * buffer, the open streams, the collected page text and the login used.
 */
using System.Text;
using System.IO;
using System.Net;

namespace CalreVo
{
    public class RequestState
    {
        // This class stores the State of the request.
        const int BUFFER_SIZE = 512;
        
        public StringBuilder requestData;
        public byte[] BufferRead;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream streamResponse;
        public FileStream fileStream;
        public BinaryWriter binaryWriter;
        public BufferedStream bufferStream;
        public bool responseIsHTML;
        public string login;

        public RequestState()
        {
            // The buffer holds 512 bytes, the count each BeginRead in the download asks for.
            BufferRead = new byte[BUFFER_SIZE];
            requestData = new StringBuilder("");
            request = null;
            streamResponse = null;
            responseIsHTML = false;
            bufferStream = null;
        }
    }
}

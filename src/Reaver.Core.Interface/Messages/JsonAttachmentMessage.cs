/*
 * Message with four public fields: a code, request and response strings, and attachment bytes.
 */
namespace Reaver.Core.Interface.Messages
{
    public class JsonAttachmentMessage: CoreMessage
    {
        public int Code;
        public string Request;
        public byte[] Attachment;
        public string Response;
    }
}

/*
 * Copies every write into its own in-memory buffer and also passes it on to the wrapped stream, so
 * bytes sent to the wrapped stream can be read back later from this MemoryStream. Flush, Close and
 * Dispose are forwarded to the wrapped stream as well.
 */
using System.IO;

namespace System.IO
{
    /// <summary>
    /// 内存和原始响应流相关联的包装器
    /// </summary>
    public class MemoryWrappedHttpResponseStream : MemoryStream
    {
        private readonly Stream _innerStream;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="innerStream"></param>
        public MemoryWrappedHttpResponseStream(Stream innerStream)
        {
            this._innerStream = innerStream ?? throw new ArgumentNullException(nameof(innerStream));
        }

        /// <summary>
        /// 刷新
        /// </summary>
        public override void Flush()
        {
            _innerStream.Flush();
            base.Flush();
        }

        /// <summary>
        /// 写
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The local copy is written first, so if the wrapped stream's Write throws, the bytes
            // are already in the buffer.
            base.Write(buffer, offset, count);
            _innerStream.Write(buffer, offset, count);
        }

        /// <summary>
        /// 函数资源释放重写
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Close runs Dispose(true), so closing this stream also disposes the wrapped one.
            base.Dispose(disposing);
            if (disposing)
            {
                _innerStream.Dispose();
            }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public override void Close()
        {
            base.Close();
            _innerStream.Close();
        }
    }
}

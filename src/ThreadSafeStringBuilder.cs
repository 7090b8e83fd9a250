/*
 * Wraps a StringBuilder so each operation runs under one private lock, letting several threads
 * append to and read the same buffer. Each call is atomic on its own. A sequence such as reading
 * Length and then calling Remove can still interleave with other threads unless the caller
 * serialises it.
 */
namespace BrivoLin
{
    using System.Text;

    internal class ThreadSafeStringBuilder
    {
        private readonly StringBuilder _stringBuilder = new StringBuilder();
        private readonly object _lockObject = new object();

        public void AppendLine(string value)
        {
            lock (this._lockObject)
            {
                this._stringBuilder.AppendLine(value);
            }
        }

        public void Append(string value)
        {
            lock (this._lockObject)
            {
                this._stringBuilder.Append(value);
            }
        }

        /// <summary>
        /// Returns this so calls can be chained; out-of-range arguments throw from
        /// StringBuilder.Remove.
        /// </summary>
        public ThreadSafeStringBuilder Remove(int startIndex, int length)
        {
            lock (this._lockObject)
            {
                this._stringBuilder.Remove(startIndex, length);
                return this;
            }
        }

        public void Clear()
        {
            lock (this._lockObject)
            {
                this._stringBuilder.Clear();
            }
        }

        public int Length
        {
            get
            {
                lock (this._lockObject)
                {
                    return this._stringBuilder.Length;
                }
            }
            // Setting a shorter length truncates; a longer one pads with null characters.
            set
            {
                lock (this._lockObject)
                {
                    this._stringBuilder.Length = value;
                }
            }
        }

        public override string ToString()
        {
            lock (this._lockObject)
            {
                return this._stringBuilder.ToString();
            }
        }
    }
}

using System;
using System.Security.Cryptography;

namespace Torritix.D3.Azure.Security.WebApi
{
    /// <summary>
    /// Class SecureRandom.
    /// Implements the <see cref="System.IDisposable" />
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public class SecureRandom : IDisposable
    {
        /// <summary>
        /// The buffersize
        /// </summary>
        private const int BUFFERSIZE = 1024;

        /// <summary>
        /// The random buffer
        /// </summary>
        private byte[] randomBuffer;

        /// <summary>
        /// The buffer offset
        /// </summary>
        private int bufferOffset;

        /// <summary>
        /// The RNG crypto service provider
        /// </summary>
        private RNGCryptoServiceProvider rngCryptoServiceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureRandom"/> class.
        /// </summary>
        public SecureRandom()
        {
            randomBuffer = new byte[BUFFERSIZE];

            this.rngCryptoServiceProvider = new RNGCryptoServiceProvider();
            this.bufferOffset = randomBuffer.Length;
        }

        /// <summary>
        /// Next this instance.
        /// </summary>
        /// <returns>System.Int32.</returns>
        public int Next()
        {
            if (bufferOffset >= randomBuffer.Length)
            {
                FillBuffer();
            }

            int val = BitConverter.ToInt32(randomBuffer, bufferOffset) & int.MaxValue;

            bufferOffset += 4;

            return val;
        }

        /// <summary>
        /// Next the specified maximum value.
        /// </summary>
        /// <param name="maxValue">The maximum value.</param>
        /// <returns>System.Int32.</returns>
        public int Next(int maxValue)
        {
            return Next() % maxValue;
        }

        /// <summary>
        /// Next the specified minimum value.
        /// </summary>
        /// <param name="minValue">The minimum value.</param>
        /// <param name="maxValue">The maximum value.</param>
        /// <returns>System.Int32.</returns>
        /// <exception cref="ArgumentOutOfRangeException">maxValue must be greater than or equal to minValue</exception>
        public int Next(int minValue, int maxValue)
        {
            if (maxValue < minValue)
            {
                throw new ArgumentOutOfRangeException("maxValue must be greater than or equal to minValue");
            }

            int range = maxValue - minValue;
            return minValue + Next(range);
        }

        /// <summary>
        /// Nexts the double.
        /// </summary>
        /// <returns>System.Double.</returns>
        public double NextDouble()
        {
            return Next() / (double)Int32.MaxValue;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            rngCryptoServiceProvider.Dispose();
        }

        /// <summary>
        /// Fills the buffer.
        /// </summary>
        private void FillBuffer()
        {
            rngCryptoServiceProvider.GetBytes(randomBuffer);
            bufferOffset = 0;
        }
    }
}

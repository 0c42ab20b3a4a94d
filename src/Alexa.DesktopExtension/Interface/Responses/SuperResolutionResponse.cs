/*
 * Reports enabled and active flags plus an error text, usually built through three factories:
 * FromResult leaves the error empty, FromException copies the exception's message, and FromHResult
 * writes the prefix followed by the code in lowercase hex, which GetHResult parses back.
 * IsSuccessful is never assigned here, so it stays false.
 */
using System;
using System.Globalization;

namespace Reaver.Core.Interface
{
    public class SuperResolutionResponse : CoreResponse
    {
        private const string HRESULT_ERROR_PREFIX = "HRESULT 0x";

        public bool IsEnabled { get; }
        public bool IsActive { get; }
        public string ErrorMessage { get; }
        /// <summary>
        /// An empty error, as FromResult produces, counts as no error, the same as null.
        /// </summary>
        public bool HasError => !String.IsNullOrEmpty(this.ErrorMessage);

        public SuperResolutionResponse( bool isEnabled, bool isActive, string errorMessage )
        {
            this.IsEnabled = isEnabled;
            this.IsActive = isActive;
            this.ErrorMessage = errorMessage;
        }

        public int? GetHResult()
        {
            if (ErrorMessage.StartsWith(HRESULT_ERROR_PREFIX))
            {
                try
                {
                    // FromHResult(-1) stores "HRESULT 0xffffffff", and HexNumber parsing reads
                    // that 32-bit pattern back as -1; malformed hex is caught and yields null.
                    return int.Parse(
                        ErrorMessage.Substring(HRESULT_ERROR_PREFIX.Length),
                        NumberStyles.HexNumber );
                }
                catch (Exception) { }
            }

            return null;
        }

        public static SuperResolutionResponse FromResult( bool isEnabled, bool isActive )
        {
            return new SuperResolutionResponse( isEnabled, isActive, "" );
        }

        public static SuperResolutionResponse FromException( Exception e )
        {
            return new SuperResolutionResponse( false, false, e.Message );
        }

        public static SuperResolutionResponse FromHResult( int hResult )
        {
            return new SuperResolutionResponse( false, false, HRESULT_ERROR_PREFIX + hResult.ToString("x") );
        }
    }
}

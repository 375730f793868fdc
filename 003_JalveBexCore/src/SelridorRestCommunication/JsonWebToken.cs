/*
 * Wraps a bearer token string together with its decoded payload. Parse checks the dot-separated
 * shape, decodes the middle segment and reads the issue and expiry times from it. ToString hands
 * back the original text, which AuthenticationHandler puts in the Authorization header.
 */
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication.DTO;
using Newtonsoft.Json;
using System;

namespace JalveBex.Core.SelridorRestCommunication
{
    public sealed class JsonWebToken
    {
        /// <summary>
        /// Safety margin: with ExpiresAt 12:00 and a reference time of 11:59, adding two minutes
        /// gives 12:01, later than 12:00, so the token already counts as expired.
        /// </summary>
        private static readonly TimeSpan ExpirationOverlapPeriod = TimeSpan.FromMinutes(2);

        private readonly JWTTokenContent _content;
        private readonly string _rawValue;

        private JsonWebToken(string rawValue, JWTTokenContent content)
        {
            _rawValue = rawValue;
            _content = content ?? throw new ArgumentNullException(nameof(content));
        }

        /// <summary>
        /// With IssuedAt 10:00 and ExpiresAt 11:00 this returns one hour.
        /// </summary>
        public TimeSpan ValidFor => _content.ExpiresAt - _content.IssuedAt;

        public static JsonWebToken Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(value));
            }

            // Empty segments are dropped before counting, so "a..c" gives two parts and is
            // rejected.
            var splits = value.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);

            if (splits.Length != 3)
            {
                throw new ArgumentException("Invalid JWT token", nameof(value));
            }

            // splits[1] is the payload; it passes through the padding helper before it is decoded.
            string jsonSplitString = EncodingHelper.DecodeBase64(EncodingHelper.PaddingToken(splits[1]));

            var content = JsonConvert.DeserializeObject<JWTTokenContent>(jsonSplitString);

            return new JsonWebToken(value, content);
        }

        public bool IsExpired(DateTime referenceTimestamp)
        {
            return _content.ExpiresAt < referenceTimestamp.Add(ExpirationOverlapPeriod);
        }

        public bool IsExpired()
        {
            // Uses UTC now, so the two-minute margin holds only if ExpiresAt is in UTC.
            return IsExpired(DateTime.UtcNow);
        }

        public override string ToString()
        {
            return _rawValue;
        }
    }
}

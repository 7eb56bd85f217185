namespace TORSATRA.Microservice.Common.Consts
{
    public static class BaseConst
    {
        /// <summary>
        /// The request header that carries the encrypted SystemValueDto between services.
        /// </summary>
        public const string SystemTokenHeader = "System-Token";

        public enum CryptoTransformType
        {
            Encrypt,
            Decrypt
        }
    }
}

namespace SolvaTro.Core
{
    /// <summary>
    /// Manifest trust roots (RSA public keys), baked into the launcher.
    /// Two keys so a lost key can be revoked by a launcher release that drops it.
    /// </summary>
    public static class TrustedKeys
    {
        /// <summary>
        /// XML RSAKeyValue format as used by RSA.FromXmlString; Exponent AQAB is the common 65537.
        /// </summary>
        public const string K1 = "<RSAKeyValue><Modulus>n3BYA8Bez8M78xLZhMrkn+sSfO1oxKSwOYXLR4S7tMuBWCgI83UiDtqLaDVQeJIhOs8Yy2egmSvWmuTjMzH9JDIj/Kbk64r+2n055Wq0ziGrx991exfEGXXzbGGkWzjVQYfGHOQxJVMS0yBlyTdxzTdnZyoSuyV8UJDSM/cVEmbcL+qrrBcEM3OofgOPoiDvhybF8/18qJbuit6gHhrbTpbLBgAxW77Q2NmvV5ccVTKfTEYbxv+LRUv6riVSS0HkqWJnWzrScTdZtMrm308W82a/PKSu352BznDGTXkEtSO2K+wpsA1DQlDi9tUUAk1oZL6lMN+w7Tt3YZD+s5yH1F+DdEcgaxfk4JYn4Mw6xdFr5lNfyWF8Ju+rHJIpDkyWfhN400CI/vNuVnOxzCWXS9CCCURVh+5P9K91bYpqqmbgF/Su1eXJkwAuUA856ONbwTtYpdf7aI4Q+dGzV8HfS/rTHBoPJiRvbNkPJBBd82T6/GHLvcvlNjXqgjDVKCVl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public const string K2 = "<RSAKeyValue><Modulus>saqUVnYNWYSi3u6a9Ro0NJ9HZnimbZjIRdu0YLhtVhRYQPSlX6RAPH/m9NbLMRuByA/OSt0u3ioTYC6S/oUkGAYsCrSpoY6ph+BH5cM2QmPvxCEkDll3/GCcsFGjWt/iSjeGnuu4iJHyZwOztib5K408mndybuE2XNATe9hhx9xOK61K2IKZz7rEDEJ4z+NZyGE4+DhQVdE8A2qWK4qsHyRuIV++QnT/6Tag50EspNLHtlru4EGlkVlMONUgFdQctaCmzBZ8YDIQFZeEtVDUJYQYa02r/6LSfWalY7u4Z8aWTHBSZKgMGfTPHYqcQSNLeWSANmUlYycvk2ODot4uvW9YNaVTigPdaeQvP3W2KBLctCCsQLZPcKV9Vw/7838OnDGoPmK9IEIo70HLXDo6tLDVsL+Bgu43rS/ABS8h3xDildEaojYwy5KlfmEIYohJLRm8KZJTSr6bxAiZJFFWov64duia1cLO0EvYh+2z6n5FN8K393FFxMagO1ERYRg1</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}

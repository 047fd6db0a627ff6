/*
 * Exposes to the rest of the assembly, as a compile-time string constant, an RSA key in the
 * RSAKeyValue XML layout that .NET's RSA.FromXmlString accepts, carrying only Modulus and Exponent
 * elements.
 */
namespace SelnoVio
{
    /* Solo la clave PUBLICA RSA. */
    internal static class Clave
    {
        public const string Publica = @"<RSAKeyValue><Modulus>rW+zr03BYyGxEPUorgvhoQARrq7V/e/fxr4jIjBpk6BNigB2yu0+5sdRg3MfY1CBPl6hFnZHJEo/4fBFKezNvIC/f1ihKNuOyXZ5LZVbRThTdRQV/EU0gb1eVKlD0LmcocnT+g+dLS3a8kcXBRtVpusKcP4Qn6+B+2Av5I1bCiwyJ5xyAFRs40+Unm/m/n+w5rnmkEG8FBFmUrq5x5OcI5/SvUXOBFlvcqdqdgq2/eMfZ/3gyhf0IXBzpKUAPs+bpL59g04asEh2Tuk9NnkKpEaCZwh7wiGXVEkzyuvgL0Fpg629xqORn6b6KH/jcMv40zkw6sn/6qsSnqalEGmtKEk2tR0/UqtlYGpMVhdOapzjIz4U+4A+QNuLmwj9GrpIeID1uLHgDg5tAeckrxpAYAtEJaxciLpvSJYBIw6qK/3dpPm+duQomZ/V5g/nLlVQIIN4g2NuFDiOi9DjsTExatLsDRA7Es3PWF1Og8AnbscZqnlSh0V4TaKcy8Pwb05h</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}

/*
 * Feeds Licencia.LeerCualquiera hand-made damaged or tampered licence text, in both the JSON form
 * and the "NP-" short form. Each case must throw LicenciaInvalidaException, and the message must
 * contain the expected fragment of the reason. Testing fragments lets one row target one check
 * without restating the whole message.
 */
using Protocolo.Core.Licencias;
using Xunit;

namespace Protocolo.Tests;

/// Only hand-written bad inputs: no valid licence is ever made here.
public sealed class LicenciaTests
{
    [Theory]
    [InlineData("{ dias: 30 ", "no es un JSON válido")]
    [InlineData("{\"serie\": \"x\", \"dias\": 30}", "primera variable")]
    [InlineData("{\"dias\": \"30\", \"serie\": \"x\"}", "días no es válida")]
    [InlineData("{\"dias\": 1e12, \"serie\": \"x\"}", "días no es válida")]
    [InlineData("{\"dias\": 45, \"serie\": \"x\"}", "ningún plan")]
    [InlineData("{\"dias\": 30, \"plan\": \"x\"}", "segunda variable")]
    [InlineData("{\"dias\": 30, \"serie\": \"ABCDEFGHIJ01-01-2025-1986\"}", "serie no es válido")]
    [InlineData("{\"dias\": 30, \"serie\": \"ABCDEFGHIJ31-02-2025-1985\"}", "fecha del número de serie")]
    [InlineData("{\"dias\": 30, \"serie\": \"ABCDEFGHIJ01-01-2028-1985\"}", "posterior a hoy")]
    [InlineData("{\"dias\": 30, \"serie\": \"ABCDEFGHIJ02-10-2026-1985\"}", "no trae el código del cliente")]
    [InlineData("{\"dias\": 30, \"serie\": \"ABCDEFGHIJ01-01-2025-1985-KkXxQ\"}", "fue modificada")]   // odd length
    [InlineData("{\"dias\": 30, \"serie\": \"ABCDEFGHIJ01-01-2025-1985-AaKkQQ\"}", "fue modificada")]  // not the alphabet
    [InlineData("{\"dias\": 30, \"serie\": \"ABCDEFGHIJ01-01-2025-1985-KkXxQM\"}", "fue modificada")]  // wrong check letters
    [InlineData("XP-30-ABCDEFGHIJ01-01-2025-1985", "Debe empezar con NP-")]
    [InlineData(" «NP-45-ABCDEFGHIJ01-01-2025-1985» ", "ningún plan")]
    [InlineData("NP-365-ABCDEFGHIJ2025-01-01-1985", "serie no es válido")]
    public void LeerCualquiera_RechazaLicenciaDanadaOFalsificada(string entrada, string motivo)
    {
        // A fixed "today" of 1 January 2027 keeps the date checks independent of the clock: the
        // serial dated 01-01-2028 falls after it and so fails with "posterior a hoy".
        var e = Assert.Throws<LicenciaInvalidaException>(() => Licencia.LeerCualquiera(entrada, new DateTime(2027, 1, 1)));
        // Substring match only, so wording around the reason can change without breaking these
        // rows.
        Assert.Contains(motivo, e.Message);
    }
}

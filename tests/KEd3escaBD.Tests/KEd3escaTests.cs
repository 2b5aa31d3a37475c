using System.Runtime.InteropServices;
using KEd3escaBD;
using Xunit;


namespace KEd3escaBD.Tests
{
    public class KEd3escaTests
    {
        [Fact]
        public void ProgramLogin_sin_arreglo_lanza_COMException() {
            var kEd3esca = new KEd3esca();
            object datosOut;
            string error;
            Assert.Throws<COMException>(() => kEd3esca.ProgramLogin("usuario", out datosOut, out error));
        }
    }
}

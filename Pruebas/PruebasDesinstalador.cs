extern alias desin;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Desinstalador = desin::Welvetia.Desinstalador;
using Seguro = desin::Welvetia.Seguro;

namespace Welvetia.Pruebas
{
    public class PruebasDesinstalador : IDisposable
    {
        readonly string carpeta, temporal;

        public PruebasDesinstalador()
        {
            Ui.Limpiar();
            temporal = Seguro.TemporalPrivado("prueba-desinstalar");
            carpeta = Ui.InstalarPaquete(Path.Combine(temporal, "mi app"));
        }

        public void Dispose()
        {
            Seguro.CerrarApp(Path.Combine(carpeta, "WELVETIA Studio.exe"));
            Seguro.BorrarCarpeta(temporal);
            Ui.Limpiar();
        }

        static object Llamar(string metodo, params object[] argumentos)
        {
            return typeof(Desinstalador).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, argumentos);
        }

        Desinstalador Abrir()
        {
            var f = new Desinstalador(carpeta, Seguro.TemporalPrivado("prueba-tmp"));
            f.Show();
            return f;
        }

        [Fact]
        public void Lanzador_se_relanza_desde_una_copia_y_fuera_de_la_carpeta_avisa()
        {
            string instalado = Path.Combine(carpeta, "Desinstalador.exe");
            Assert.Equal(0, Ui.Ejecutar(instalado, ""));
            var copia = Directory.GetDirectories(Path.GetTempPath(), "welvetia-desinstalar-*")
                                 .Select(d => Path.Combine(d, "Desinstalador.exe")).Where(File.Exists).ToList();
            Ui.Esperar(() => copia.Any(c => Seguro.ProcesosDe(c).Count > 0));
            copia.ForEach(Seguro.CerrarApp);

            int codigo = 0;
            Ui.Correr(() =>
            {
                var reloj = new Timer { Interval = 300 };
                reloj.Tick += (a, b) =>
                {
                    foreach (Form m in Application.OpenForms.Cast<Form>().Where(x => x.Visible).ToList()) m.Close();
                };
                reloj.Start();
                codigo = (int)Llamar("Main", new object[] { new string[0] });
                reloj.Dispose();
            });
            Assert.Equal(1, codigo);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Desinstala_con_y_sin_mis_datos(bool borrarDatos)
        {
            string datos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WELVETIA Studio");
            Directory.CreateDirectory(datos);
            Ui.Correr(() =>
            {
                var f = Abrir();
                Ui.Control<CheckBox>(f, "Borrar también mis datos de este equipo (sesión y ajustes)").Checked = borrarDatos;
                Ui.Pulsar(f, "Desinstalar");
                Ui.Esperar(() => Ui.Muestra(f, "Listo"));
            });
            Assert.False(Directory.Exists(carpeta));
            Assert.False(Ui.HayClave(Ui.Clave) || Ui.HayClave(Ui.Desinstalacion));
            Assert.Equal(!borrarDatos, Directory.Exists(datos));
            Seguro.BorrarCarpeta(datos);
        }

        [Fact]
        public void App_abierta_volver_o_cerrarla_y_continuar()
        {
            var app = Ui.AbrirApp(carpeta);
            Ui.Correr(() =>
            {
                var f = Abrir();
                Ui.Pulsar(f, "Desinstalar");
                Assert.True(Ui.Muestra(f, "WELVETIA Studio está abierta"));
                Ui.Pulsar(f, "Volver");
                Ui.Pulsar(f, "Desinstalar");
                Ui.Pulsar(f, "Cerrar la app y continuar");
                Ui.Esperar(() => Ui.Muestra(f, "Listo"));
            });
            Assert.True(app.HasExited);
        }

        [Fact]
        public void Sin_desinstalador_falla()
        {
            File.Delete(Path.Combine(carpeta, "Uninstall WELVETIA Studio.exe"));
            Ui.Correr(() =>
            {
                var f = Abrir();
                Ui.Pulsar(f, "Desinstalar");
                Ui.Esperar(() => Ui.Muestra(f, "No se pudo desinstalar"));
                Assert.True(Ui.Muestra(f, "No se encontró el desinstalador en " + carpeta + "."));
            });
        }

        [Theory]
        [InlineData("exit 0")]
        [InlineData("rm \"$(echo \"$*\" | sed 's/.*_?=//')/WELVETIA Studio.exe\"")]
        public void Con_codigo_0_falla_si_quedan_el_exe_o_la_clave(string guion)
        {
            string desinstalador = Path.Combine(carpeta, "Uninstall WELVETIA Studio.exe");
            File.WriteAllText(desinstalador, "#!/bin/sh\n" + guion + "\n");
            Assert.Equal(0, Ui.Ejecutar("chmod", "+x \"" + desinstalador + "\""));
            Ui.Correr(() =>
            {
                var f = Abrir();
                Ui.Control<CheckBox>(f, "Borrar también mis datos de este equipo (sesión y ajustes)").Checked = false;
                Ui.Pulsar(f, "Desinstalar");
                Ui.Esperar(() => Ui.Muestra(f, "No se pudo desinstalar"));
                Assert.True(Ui.Muestra(f, "El desinstalador terminó con el código 0."));
            });
        }

        [Fact]
        public void Modo_silencioso_devuelve_el_codigo_del_desinstalador()
        {
            string exe = Path.Combine(carpeta, "Desinstalador.exe");
            string copia = Path.Combine(temporal, "Desinstalador.exe");
            File.Copy(exe, copia);
            Assert.Equal(0, Ui.Ejecutar(copia, "/S _?=" + carpeta));
            Assert.False(Directory.Exists(carpeta));
            Assert.Equal(1, Ui.Ejecutar(copia, "/S _?=" + carpeta));
            Ui.InstalarPaquete(carpeta);
            Assert.Equal(0, Ui.Ejecutar(exe, "/S"));
            Assert.False(Directory.Exists(carpeta));
        }

        [Fact]
        public void ArgumentosCrudos_quita_el_programa_con_o_sin_comillas()
        {
            Assert.Equal("/S _?=C:\\a b", Llamar("ArgumentosCrudos", "\"C:\\x y\\d.exe\"  /S _?=C:\\a b"));
            Assert.Equal("/S", Llamar("ArgumentosCrudos", "d.exe /S"));
            Assert.Equal("", Llamar("ArgumentosCrudos", "d.exe"));
            Assert.Equal("", Llamar("ArgumentosCrudos", "\"C:\\x y\\d.exe /S"));
        }

        [Fact]
        public void ModoSilencioso_toma_la_carpeta_tras_el_prefijo_y_un_unico_Uninstall()
        {
            File.Move(Path.Combine(carpeta, "Uninstall WELVETIA Studio.exe"), Path.Combine(carpeta, "Uninstall Otro.exe"));
            Assert.Equal(0, Llamar("ModoSilencioso", "/S _?=\"" + carpeta + "\"", new string[0]));
            Assert.False(File.Exists(Path.Combine(carpeta, "WELVETIA Studio.exe")));
            Assert.Equal(1, Llamar("ModoSilencioso", "/S", new string[0]));
        }
    }
}

extern alias inst;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Instalador = inst::Welvetia.Instalador;
using Seguro = inst::Welvetia.Seguro;

namespace Welvetia.Pruebas
{
    public class PruebasInstalador : IDisposable
    {
        public PruebasInstalador() { Ui.Limpiar(); }
        public void Dispose() { Ui.Limpiar(); }

        static Instalador Abrir()
        {
            var f = new Instalador();
            f.Show();
            return f;
        }

        static void HastaCarpeta(Form f)
        {
            Ui.Pulsar(f, "Empezar");
            Ui.Pulsar(f, "Siguiente");
            Assert.True(Ui.Muestra(f, "¿Dónde la instalamos?"));
        }

        [Fact]
        public void Bienvenida_novedades_y_carpeta_con_atras()
        {
            Ui.Correr(() =>
            {
                var f = Abrir();
                Ui.Pulsar(f, "Empezar");
                Assert.True(Ui.Muestra(f, "Lo que trae"));
                Ui.Pulsar(f, "Atrás");
                Assert.True(Ui.Muestra(f, "Bienvenido a"));
                HastaCarpeta(f);
                Ui.Pulsar(f, "Atrás");
                Assert.True(Ui.Muestra(f, "Lo que trae"));
            });
        }

        /// <summary>Picks the parent of the default folder in Mono's folder dialog and presses OK.</summary>
        static void CambiarCarpeta(Form f)
        {
            var reloj = new Timer { Interval = 300 };
            reloj.Tick += (a, b) =>
            {
                Form dialogo = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != f && x.Visible);
                if (dialogo == null) return;
                reloj.Stop();
                const BindingFlags campo = BindingFlags.NonPublic | BindingFlags.Instance;
                TreeView arbol = dialogo.Controls.OfType<TreeView>().Single();
                object fbd = arbol.GetType().GetField("parentDialog", campo).GetValue(arbol);
                fbd.GetType().GetField("selectedPath", campo).SetValue(fbd, Path.GetDirectoryName(Ui.PorDefecto));
                dialogo.DialogResult = DialogResult.OK;
            };
            reloj.Start();
            Ui.Pulsar(f, "Cambiar…");
            reloj.Dispose();
        }

        [Fact]
        public void Cambiar_carpeta_anade_el_nombre_y_rechaza_una_llena_o_no_escribible()
        {
            Ui.Correr(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Ui.PorDefecto));
                var f = Abrir();
                HastaCarpeta(f);
                CambiarCarpeta(f);
                Assert.True(Ui.Muestra(f, Ui.PorDefecto));
                Assert.False(Ui.Muestra(f, "La carpeta no está vacía. Elige una carpeta vacía."));
                File.WriteAllText(Path.Combine(Ui.PorDefecto, "otro.txt"), "x");
                CambiarCarpeta(f);
                Assert.True(Ui.Muestra(f, "La carpeta no está vacía. Elige una carpeta vacía."));
                Directory.Delete(Ui.PorDefecto, true);
                File.WriteAllText(Ui.PorDefecto, "x");
                CambiarCarpeta(f);
                Assert.True(Ui.Muestra(f, "No se puede escribir en esa carpeta. Elige otra."));
                File.Delete(Ui.PorDefecto);
            });
        }

        [Fact]
        public void Instalacion_nueva_termina_en_listo()
        {
            Ui.Correr(() =>
            {
                var f = Abrir();
                HastaCarpeta(f);
                Ui.Pulsar(f, "Instalar");
                Ui.Esperar(() => Ui.Muestra(f, "¡Listo!"));
                foreach (string exe in new[] { "WELVETIA Studio.exe", "Uninstall WELVETIA Studio.exe", "Desinstalador.exe" })
                    Assert.True(File.Exists(Path.Combine(Ui.PorDefecto, exe)), exe);
                Assert.True(Ui.HayClave(Ui.Clave) && Ui.HayClave(Ui.Desinstalacion));
                string cache = Path.Combine(Ui.Datos, "welvetia-studio-desktop-updater");
                Assert.True(File.Exists(Path.Combine(cache, "installer.exe")) && File.Exists(Path.Combine(cache, "current.blockmap")));
                string temporal = (string)typeof(Instalador).GetField("temporal", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                Assert.False(Directory.Exists(temporal));
            });
        }

        [Fact]
        public void Actualizacion_sobre_una_instalacion()
        {
            Ui.InstalarPaquete(Ui.PorDefecto);
            Ui.Correr(() =>
            {
                var f = Abrir();
                HastaCarpeta(f);
                Assert.False(Ui.Control<Button>(f, "Cambiar…").Enabled);
                Ui.Pulsar(f, "Actualizar");
                Ui.Esperar(() => Ui.Muestra(f, "¡Listo!"));
                Assert.Contains(" quedó actualizada.", Ui.Control<Control>(f, "¡Listo!").Parent.Controls.Cast<Control>().Select(c => c.Text).Aggregate((a, b) => a + b));
            });
        }

        [Fact]
        public void App_abierta_volver_o_cerrarla_y_continuar()
        {
            Ui.InstalarPaquete(Ui.PorDefecto);
            var app = Ui.AbrirApp(Ui.PorDefecto);
            Ui.Correr(() =>
            {
                var f = Abrir();
                HastaCarpeta(f);
                Ui.Pulsar(f, "Actualizar");
                Assert.True(Ui.Muestra(f, "WELVETIA Studio está abierta"));
                Ui.Pulsar(f, "Volver");
                Assert.True(Ui.Muestra(f, "¿Dónde la instalamos?"));
                Ui.Pulsar(f, "Actualizar");
                Ui.Pulsar(f, "Cerrar la app y continuar");
                Ui.Esperar(() => Ui.Muestra(f, "¡Listo!"));
            });
            Assert.True(app.HasExited);
        }

        [Fact]
        public void Terminar_con_la_casilla_abre_la_app()
        {
            Ui.Correr(() =>
            {
                var f = Abrir();
                HastaCarpeta(f);
                Ui.Pulsar(f, "Instalar");
                Ui.Esperar(() => Ui.Muestra(f, "¡Listo!"));
                Ui.Pulsar(f, "Terminar");
                Assert.True(f.IsDisposed || !f.Visible);
            });
            Ui.Esperar(() => Seguro.ProcesosDe(Path.Combine(Ui.PorDefecto, "WELVETIA Studio.exe")).Count == 1);
        }

        [Fact]
        public void Instalacion_fallida_muestra_el_motivo_y_reintentar_vuelve_a_carpeta()
        {
            Directory.CreateDirectory(Path.Combine(Ui.PorDefecto, "Desinstalador.exe"));
            Ui.Correr(() =>
            {
                var f = Abrir();
                HastaCarpeta(f);
                Ui.Pulsar(f, "Instalar");
                Ui.Esperar(() => Ui.Muestra(f, "No se pudo terminar"));
                Assert.True(Ui.Muestra(f, "El instalador terminó con el código 1."));
                Ui.Pulsar(f, "Reintentar");
                Assert.True(Ui.Muestra(f, "¿Dónde la instalamos?"));
            });
        }

        [Fact]
        public void No_se_cierra_mientras_instala()
        {
            Ui.Correr(() =>
            {
                var f = Abrir();
                HastaCarpeta(f);
                Ui.Pulsar(f, "Instalar");
                f.Close();
                Assert.True(f.Visible);
                Ui.Esperar(() => Ui.Muestra(f, "¡Listo!"));
                f.Close();
                Assert.True(f.IsDisposed || !f.Visible);
            });
        }

        static string Validar(string carpeta)
        {
            return (string)typeof(Instalador).GetMethod("ValidarCarpeta", BindingFlags.NonPublic | BindingFlags.Static)
                                             .Invoke(null, new object[] { carpeta });
        }

        [Fact]
        public void ValidarCarpeta_vacia_o_de_la_app_sirve_llena_o_no_escribible_no()
        {
            string c = Seguro.TemporalPrivado("prueba-validar");
            Assert.Null(Validar(Path.Combine(c, "nueva")));
            File.WriteAllText(Path.Combine(c, "nueva", "otro.txt"), "x");
            Assert.Equal("La carpeta no está vacía. Elige una carpeta vacía.", Validar(Path.Combine(c, "nueva")));
            File.WriteAllText(Path.Combine(c, "nueva", "WELVETIA Studio.exe"), "x");
            Assert.Null(Validar(Path.Combine(c, "nueva")));
            Assert.Equal("No se puede escribir en esa carpeta. Elige otra.", Validar(Path.Combine(c, "nueva", "otro.txt")));
            Seguro.BorrarCarpeta(c);
        }
    }
}

using System;
using System.IO;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using VELVERO.BrameLia.Server;
using VELVERO.BrameLia.Server.Engine.Licensing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VELVERO.BrameLia.Tests
{
    /// <summary>
    /// The start's own composition (<see cref="Program.BuildHost"/>) on a database file of its own in a temporary folder.
    /// </summary>
    public sealed class StartHost : IDisposable
    {
        public StartHost(Action<ContainerBuilder> configureContainer = null, params string[] settings)
        {
            Folder = Directory.CreateTempSubdirectory("bramelia-").FullName;
            var args = new[]
            {
                $"--Database:Connection=Data Source={Path.Combine(Folder, "bramelia.db")}",
                "--server:urls=http://127.0.0.1:0"
            };
            App = Program.BuildHost([.. args, .. settings], configureContainer);
        }

        /// <summary>
        /// The start's composition with the <see cref="TestLicensingContext"/> granting the features.
        /// </summary>
        public static StartHost Licensed(params Feature[] features)
        {
            return new StartHost(c => c.RegisterInstance(new TestLicensingContext(features)).As<ILicensingContext>());
        }

        public string Folder { get; }

        public WebApplication App { get; }

        public ILifetimeScope Scope() => App.Services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope();

        public T Resolve<T>() => App.Services.GetRequiredService<ILifetimeScope>().Resolve<T>();

        /// <summary>
        /// Writes a file into the host's folder and returns its path.
        /// </summary>
        public string WriteFile(string name, string content)
        {
            var path = Path.Combine(Folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            (App as IDisposable)?.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}

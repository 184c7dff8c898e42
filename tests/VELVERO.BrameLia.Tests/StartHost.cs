using System;
using System.IO;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using VELVERO.BrameLia.Server;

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

        public string Folder { get; }

        public WebApplication App { get; }

        public ILifetimeScope Scope() => App.Services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope();

        public void Dispose()
        {
            (App as IDisposable)?.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}

/*
 * Handles an install command by taking the package id, the parameters and the token of the
 * command's cancellation source and passing them to the package service, which loads the stored
 * package and runs its install pipe.
 */
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Handlers;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Packaging
{
	public class InstallPackageHandler : HandlerBase<InstallPackageCommand>
	{
		private readonly ILogger logger;
		private readonly IPackageService packageService;

		public InstallPackageHandler(ILogger logger, IPackageService packageService)
		{
			this.logger = logger;
			this.packageService = packageService;
		}

		public override async Task HandleAsync(CommandBase command)
		{
			var installPackageCommand = command as InstallPackageCommand;
			await packageService.RunPackageAsync(installPackageCommand.PackageId, installPackageCommand.Parameters, installPackageCommand.CancellationTokenSource.Token);
		}
	}
}

/*
 * Exposes the two agent operations used by PackageUploadMediator: uploading a file stream and
 * running a command.
 */
using Octopus.Tentacle.Contracts;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Tentacles {
	public interface ITentacleFacade
	{
		UploadResult UploadFile(string fileName, Halibut.DataStream package);
		ScriptResult ExecuteCommand(StartScriptCommand command);
	}
}

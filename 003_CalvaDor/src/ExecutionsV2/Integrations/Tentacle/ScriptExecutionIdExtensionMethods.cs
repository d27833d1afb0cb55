using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

public static class ScriptExecutionIdExtensionMethods
{
    /// <summary>
    /// To start a tentacle script less logic needs to be duplicated, to allow a step to return immediately, without
    /// waiting for the tentacle to complete executing a script. Both ScriptTicket and TaskId are built from the
    /// ScriptExecutionId, making it easier to accomplish this.
    /// </summary>
    public static (string taskId, ScriptTicket ScriptTicket) GetTaskIdAndScriptTicketFromScriptExecutionId(this ScriptExecutionId scriptExecutionId)
        => (CreateTaskIdFromScriptExecutionId(scriptExecutionId), CreateScriptTicket(scriptExecutionId));

    public static ScriptTicket CreateScriptTicket(this ScriptExecutionId scriptExecutionId) =>
        new(scriptExecutionId.Value);

    /// <summary>
    /// Derives a six character id from the script execution id, so the same input always gives the
    /// same task id.
    /// </summary>
    static string CreateTaskIdFromScriptExecutionId(ScriptExecutionId scriptExecutionId)
    {
        byte[] bytes;

        // A GUID's 16 raw bytes are used directly. Any other text is hashed with SHA-1 into 20
        // bytes.
        if (Guid.TryParse(scriptExecutionId.Value, out var guid))
        {
            bytes = guid.ToByteArray();
        }
        else
        {
            var inputBytes = Encoding.UTF8.GetBytes(scriptExecutionId.Value);
            bytes = SHA1.Create().ComputeHash(inputBytes);
        }

        // 16 bytes encode to 24 Base64 characters, including two '=' of padding. 20 bytes encode
        // to 28 characters with one '='.
        var taskId = Convert.ToBase64String(bytes);
        // Removing '+', '/' and '=' leaves only letters and digits. The result then has at most 22
        // or 27 characters, and the first 6 are kept.
        taskId = string.Join("", taskId.Where(char.IsLetterOrDigit));
        return taskId.Substring(0, 6);
    }
}

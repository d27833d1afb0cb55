/*
 * Runs JavaScript bundles and JSON text inside a Jint engine. The bundle helpers wrap the script
 * in a CommonJS-style function, so that module.exports or an ES-module exports object becomes the
 * returned value.
 */
using Jint;
using Jint.Native;

namespace Octopus.Core.StepPackages
{
    static class EngineExtensionMethods
    {
        public static JsValue EvaluateCommonJsBundle(this Engine engine, string script)
        {
            // The leading semicolon ends any unterminated last statement in the script. A function
            // assigned to module.exports is wrapped as { default: fn }, so EvaluateDefaultExport
            // can always read "default".
            return engine.Evaluate("(function (module, exports) {\n" +
                                   $"    {script}\n" +
                                   @"    ;

    if(exports.__esModule === true){
        return exports;
    }

    if(typeof module.exports === ""function""){
        return { default: module.exports };
    }

    return module.exports;

})({ exports: {} }, {})");
        }

        public static JsValue EvaluateDefaultExport(this Engine engine, string script)
        {
            return engine.EvaluateCommonJsBundle(script).Get("default");
        }

        public static JsValue ParseJson(this Engine engine, string input)
        {
            // Uses the engine's own JSON.parse, so the result is a JavaScript value rather than a
            // .NET object.
            var jsonNamespace = engine.GetValue("JSON");
            var jsonParse = jsonNamespace.Get("parse");
            return jsonParse.Call(input);
        }
    }
}

/*
 * SetTarget must run before any script calls BeginAreaEngine, because the command builds and
 * starts the engine through the stored target. Otherwise the command fails on a null target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GustFront;
using RVII;

namespace StdAreaEngine
{
    /// <summary>
    /// Loads the element types Area, Hero, Vehicle and ActorMaterial, and gives scripts
    /// BeginAreaEngine(module, args...), which starts an AreaEngine as an action of the calling
    /// process.
    /// </summary>
    public class StdAreaEnginePlugin : IHasElement, IHasCommand
    {
        /// <summary>
        /// The lookup ignores case, so type names in data files match in any case. LoadElement
        /// indexes this map directly, so it must only be called for names that IsLoadableElement
        /// accepts; any other name throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, Type> theTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "Area", typeof(Area) }, { "Hero", typeof(Hero) }, { "Vehicle", typeof(Vehicle) }, { "ActorMaterial", typeof(ActorMaterial) },
        };

        private ScriptEngine myTarget;

        public bool IsLoadableElement(string typeName)
        {
            return theTypes.ContainsKey(typeName);
        }

        public Element[] LoadElement(StreamReader reader, string typeName)
        {
            return Element.Load(reader, typeName, theTypes[typeName]);
        }

        public void SetTarget(ScriptEngine target)
        {
            myTarget = target;
        }

        private ScriptValue cmdBeginAreaEngine(ScriptValue[] @params)
        {
            // params[0] names the module to parse. Every value from index 1 on is copied into a
            // new array for the engine, so BeginAreaEngine(m) alone passes an empty array. The
            // target's UnregisterThreadAction is handed over as the engine's unregister callback.
            AreaEngine engine = new AreaEngine(myTarget.UnregisterThreadAction, RVIIManager.Global.ParseModule(@params[0].AsString()), CollectionUtil.ToArray(@params, 1));
            myTarget.RunProcessAction(engine);
            return new ScriptValue(engine);
        }

        public IDictionary<string, CommandImpl> GetCommandMap()
        {
            return new Dictionary<string, CommandImpl> { { "BeginAreaEngine", cmdBeginAreaEngine } };
        }
    }
}

/*
 * Routes each process name to a close strategy: names listed in the config get their configured
 * method and all others get the default. Each group of names goes to its strategy in one Close
 * call. The strategies are created once in the constructor, one per distinct type the config can
 * yield, so every group key has an entry.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace OpenProcessHandler
{
    internal class CloseProcessHandler: ICloseProcessHandler
    {
        #region private members

        private readonly CloseProcessHandlerConfig config;
        private readonly Dictionary<CloseMethodType, ICloseMethod> closeMethods;

        #endregion

        #region public members

        public CloseProcessHandler(CloseProcessHandlerConfig config)
        {
            if (config == null) 
            {
                throw new ArgumentNullException("config"); 
            }

            this.config = config;
            
            this.closeMethods = new Dictionary<CloseMethodType, ICloseMethod>();
            // CloseMethodTypes is already distinct, so Add never meets a duplicate key.
            foreach (CloseMethodType closeMethodType in this.config.CloseMethodTypes)
            {
                var closeMethod = Create(closeMethodType);
                this.closeMethods.Add(closeMethod.Type, closeMethod);
            }
        }

        private static ICloseMethod Create(CloseMethodType closeMethodType)
        {
            switch(closeMethodType)
            {
                case CloseMethodType.Kill:
                    return new KillCloseMethod();
                    
                case CloseMethodType.CloseMainWindow:
                    return new CloseMainWindowMethod();
                    
                case CloseMethodType.CloseAllWindow:
                    return new CloseAllWindowMethod();
            }

            // Reached only for enum values outside the three handled cases, and it aborts
            // construction.
            throw new ArgumentException(string.Format("Invalid closeMethodType '{0}'", closeMethodType));
        }

        public void Close(IEnumerable<string> processNames)
        {
            // Both sides are uppercased and the extension is stripped from the configured name, so
            // "NOTEPAD.exe" in the config matches "notepad". The result keeps the caller's
            // spelling.
            var closeProcessConfigs = processNames.Join(this.config.CloseProcessConfigs,
                processName => processName.ToUpper(), // string does not contain an extension
                processConfig => Path.GetFileNameWithoutExtension(processConfig.ProcessName).ToUpper(), 
                (processName, processConfig) => new CloseProcessConfig(processName, processConfig.CloseMethodType));

            // Because the joined names keep the caller's spelling, Except removes exactly the
            // configured ones and also drops duplicate names. Both queries are lazy and run when
            // grouped below.
            var defaultCloseProcessConfigs = processNames.Except(closeProcessConfigs.Select(x => x.ProcessName)).
                Select(processName => new CloseProcessConfig(processName, this.config.DefaultCloseMethodType));

            var allCloseProcessConfigs = closeProcessConfigs.Union(defaultCloseProcessConfigs);
            foreach (IGrouping<CloseMethodType, CloseProcessConfig> group in allCloseProcessConfigs.GroupBy(x => x.CloseMethodType))
            {
                this.closeMethods[group.Key].Close(group.Select(x => x.ProcessName).ToList());
            }
        }

        #endregion
    }
}

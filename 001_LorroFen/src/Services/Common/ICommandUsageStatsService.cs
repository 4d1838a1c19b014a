using System.Collections.Generic;

using LorroFen.Config;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Almacén del uso de cada comando.
    /// </summary>
    public interface ICommandUsageStatsService
    {
        /// <summary>
        /// Cuenta una activación del comando.
        /// </summary>
        void RecordUsage(string commandId);

        /// <summary>
        /// Excluye el comando del ranking.
        /// </summary>
        void Exclude(string commandId);

        /// <summary>
        /// Pone un comando a cero y vuelve a admitirlo en el ranking.
        /// </summary>
        void ResetCount(string commandId);

        /// <summary>
        /// Comandos ordenados por uso, de mayor a menor.
        /// </summary>
        List<CommandUsageItem> GetRanked();

        /// <summary>
        /// Guarda lo pendiente.
        /// </summary>
        void Flush();
    }
}

using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Минимальная обёртка над ExtensibleStorage элемента ProjectInformation.
    /// Read возвращает значение или null (если схема/запись отсутствуют); Write поднимает
    /// исключение — решение о показе ошибки пользователю принимает вызывающая сторона.
    /// </summary>
    public static class ProjectInfoStorage
    {
        /// <summary>
        /// Читает одно строковое field схемы. null — схема не найдена, запись отсутствует
        /// или любая ошибка чтения; пустая строка — значение сохранено, но пустое.
        /// </summary>
        public static string Read(Document doc, Guid schemaGuid, string field)
        {
            // Every failure maps to null, so callers cannot tell "never written" from "read
            // failed".
            try
            {
                var schema = Schema.Lookup(schemaGuid);
                if (schema == null) return null;
                var entity = doc.ProjectInformation.GetEntity(schema);
                // A stored null is returned as an empty string, so null keeps meaning only "no
                // schema or no entity".
                return entity.IsValid() ? (entity.Get<string>(field) ?? string.Empty) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Создаёт или обновляет строковое field в Entity схемы. Транзакция локальная —
        /// вызывающий код не должен быть в чужой транзакции.
        /// </summary>
        public static void Write(Document doc, Guid schemaGuid, string schemaName,
                                 string documentation, string field, string value,
                                 string transactionName, string what)
        {
            // The check runs before the transaction opens, so a locked element fails with a
            // readable message and nothing is started.
            EnsureEditable(doc, what);
            using (var tx = new Transaction(doc, transactionName))
            {
                tx.Start();
                // The schema is created lazily on first write, inside the same transaction as the
                // value.
                var schema = Schema.Lookup(schemaGuid) ?? Create(schemaGuid, schemaName, documentation, field);
                // A new Entity replaces the whole record, so only this one field survives each
                // write.
                var entity = new Entity(schema);
                entity.Set<string>(field, value);
                doc.ProjectInformation.SetEntity(entity);
                tx.Commit();
            }
        }

        /// <summary>
        /// Проверяет, что элемент ProjectInformation можно изменить в текущей модели.
        /// </summary>
        public static void EnsureEditable(Document doc, string what)
        {
            // Non-workshared models have no element ownership, so there is nothing to check.
            if (!doc.IsWorkshared) return;
            var id = doc.ProjectInformation.Id;
            var status = WorksharingUtils.GetCheckoutStatus(doc, id, out var owner);
            if (status == CheckoutStatus.OwnedByOtherUser)
                throw new InvalidOperationException($"Не удалось сохранить в проекте {what}: «Сведения о проекте» заняты пользователем {owner}. Попросите его синхронизироваться с освобождением элементов и повторите.");
            // Editing an element that is stale against central would fail at sync, so the user is
            // asked to sync first.
            if (WorksharingUtils.GetModelUpdatesStatus(doc, id) == ModelUpdatesStatus.UpdatedInCentral)
                throw new InvalidOperationException($"Не удалось сохранить в проекте {what}: «Сведения о проекте» изменены в хранилище. Синхронизируйтесь с хранилищем и повторите.");
        }

        private static Schema Create(Guid guid, string name, string documentation, string field)
        {
            // The GUID must stay stable: Lookup in Read and Write finds existing data only by it.
            var sb = new SchemaBuilder(guid);
            sb.SetSchemaName(name);
            sb.SetDocumentation(documentation);
            // Запись переживает смену пользователя на shared-модели — нужен общий доступ.
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField(field, typeof(string));
            return sb.Finish();
        }
    }
}

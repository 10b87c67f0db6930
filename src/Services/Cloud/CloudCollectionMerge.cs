using System;

namespace IxveRo.Services.Cloud
{
    /// <summary>
    /// Regras puras de resolução de IDs do Cloud sync.
    /// </summary>
    public static class CloudCollectionMerge
    {
        /// <summary>
        /// Resolve o Id local para uma linha vinda do Cloud.
        ///
        /// Regras:
        /// - Quando o servidor conhece o Id local original no momento do push, ele
        ///   chega como metadata e prevalece.
        /// - Quando veio vazio (caso: terminal A empurra, terminal B apaga local,
        ///   B descobre a si mesmo no replay), o Id é determinístico por
        ///   CloudPaymentId para não criar duplicata.
        ///
        /// <paramref name="localIdAlreadyUsed"/> força o fallback GUID quando o
        /// Id preferido já está ocupado por outra linha — situação que ocorre se
        /// um mesmo terminal antigo e novo coexistem na tabela (migração).
        /// </summary>
        public static string ResolveLocalCollectionId(
            string? cloudLocalId,
            Guid cloudPaymentId,
            bool localIdAlreadyUsed)
        {
            // This check runs first, so even a non-empty cloudLocalId is discarded when the
            // payment Id is empty.
            if (cloudPaymentId == Guid.Empty)
            {
                // Cliente antigo que ainda não enviava CloudPaymentId. Sem
                // identidade cross-terminal confiável, devolve vazio.
                return "";
            }

            // Null and whitespace-only values count as absent, and surrounding spaces are dropped,
            // so " abc " becomes "abc".
            var preferred = (cloudLocalId ?? "").Trim();
            // A non-empty Id that is already taken still falls through to the derived Id.
            if (preferred.Length > 0 && !localIdAlreadyUsed)
            {
                return preferred;
            }

            // The fallback depends only on cloudPaymentId, so every terminal and every replay
            // derive the same Id, e.g. "cloud-" followed by 32 lowercase hex digits with no
            // hyphens.
            return "cloud-" + cloudPaymentId.ToString("N");
        }

        /// <summary>
        /// Resolve o stamp de "última alteração" confiável para uma pendência
        /// vinda do Cloud, comparável entre múltiplos dispositivos.
        ///
        /// Preferimos <c>changedAt</c>. Quando ausente, caímos em
        /// <c>collectedAt</c>.
        /// </summary>
        public static DateTime ResolveChangeStamp(DateTime changedAt, DateTime collectedAt)
        {
            // DateTime.MinValue is treated as missing; Kind is not compared.
            return changedAt == default ? collectedAt : changedAt;
        }
    }
}

/*
 * Makes the build ghost of a filtered plant-like piece acceptable in the allowed biomes. The State
 * value carries the piece and both masks from Prefix to Postfix and Finalizer. Postfix also works
 * when Prefix recorded nothing, by computing the allowed set from the piece's current mask. Which
 * piece a ghost maps to is worked out once per ghost object and filter version, and kept in static
 * fields.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PlantAnywhereReborn.Patches
{
    // Placement (graines, pousses, Pickables configurables) : le fantôme est refusé quand
    // le biome n'est pas dans m_onlyInBiome. On élargit donc m_onlyInBiome le temps de
    // calculer le fantôme, puis on le restaure. Si le statut reste "mauvais biome" alors
    // que la position est dans un biome autorisé, le fantôme est rendu valide.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class PlayerUpdatePlacementGhostPatch
    {
        /// <summary>
        /// Piece stays null when nothing was changed, which Postfix and Finalizer read as "no mask
        /// was applied".
        /// </summary>
        internal struct State
        {
            public Piece Piece;
            public Heightmap.Biome OriginalBiome;
            public Heightmap.Biome AppliedBiome;
        }

        private static AccessTools.FieldRef<Player, GameObject> _placementGhost;
        private static AccessTools.FieldRef<Player, Player.PlacementStatus> _placementStatus;
        private static Action<Player, bool> _setPlacementGhostValid;

        // Cache du dernier fantôme examiné, invalidé quand les filtres sont reconstruits.
        private static GameObject _ghost;
        private static Piece _ghostPiece;
        private static int _ghostVersion = -1;

        /// <summary>
        /// Harmony calls Prepare before patching, and returning false skips this class, so members
        /// that cannot be found turn off only off-biome placement. A delegate that is already set
        /// means an earlier call succeeded.
        /// </summary>
        private static bool Prepare()
        {
            if (_setPlacementGhostValid != null)
            {
                return true;
            }
            try
            {
                _placementGhost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                _placementStatus = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
                // A failed method lookup is turned into an exception, so it reaches the catch
                // instead of producing a null delegate.
                _setPlacementGhostValid = AccessTools.MethodDelegate<Action<Player, bool>>(
                    AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) })
                    ?? throw new MissingMethodException("Player", "SetPlacementGhostValid"));
                return true;
            }
            catch (Exception e)
            {
                PlantAnywhereRebornPlugin.Log.LogError(
                    $"Placement hors biome désactivé (jeu incompatible) : {e.Message}");
                return false;
            }
        }

        private static Piece GetTargetPiece(GameObject ghost)
        {
            // Same ghost object and same filter version: the stored answer is returned without
            // searching components again.
            if (ReferenceEquals(ghost, _ghost) && _ghostVersion == PlantFilter.Version)
            {
                return _ghostPiece;
            }
            _ghost = ghost;
            _ghostVersion = PlantFilter.Version;
            _ghostPiece = null;
            // Unity's bool test also catches destroyed objects; the cache still records this
            // ghost, so the next call for it returns null at once.
            if (!ghost)
            {
                return null;
            }
            Piece piece = ghost.GetComponentInChildren<Piece>(true);
            if (piece != null && PlantFilter.IsPlantLike(ghost) && PlantFilter.IsAffected(ghost))
            {
                _ghostPiece = piece;
            }
            return _ghostPiece;
        }

        /// <summary>
        /// Priority.Last makes this prefix run after other prefixes, so the widened mask is the one
        /// in place when the game's method runs.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Player __instance, out State __state)
        {
            __state = default;

            GameObject ghost = _placementGhost(__instance);
            // ReferenceEquals tests for a true null only; with no ghost, the cache is dropped so
            // it holds no reference to an old ghost.
            if (ReferenceEquals(ghost, null))
            {
                _ghost = null;
                _ghostPiece = null;
                return;
            }

            if (!Settings.PlacementActive)
            {
                return;
            }
            Piece piece = GetTargetPiece(ghost);
            if (ReferenceEquals(piece, null))
            {
                return;
            }

            Heightmap.Biome original = piece.m_onlyInBiome;
            // A zero mask is left as it is, and nothing is recorded.
            if (original == 0)
            {
                return;
            }
            // Example: a piece limited to Meadows, with AllowedBiomes set to Meadows|Swamp, gets
            // Meadows|Swamp. If the allowed set adds no bit, nothing is changed or recorded.
            Heightmap.Biome applied = original | Settings.AllowedBiomes;
            if (applied == original)
            {
                return;
            }

            __state.Piece = piece;
            __state.OriginalBiome = original;
            __state.AppliedBiome = applied;
            piece.m_onlyInBiome = applied;
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, State __state)
        {
            // Only a wrong-biome result is acted on; every other status is kept as the game set
            // it.
            if (_placementStatus(__instance) != Player.PlacementStatus.WrongBiome
                || !Settings.PlacementActive)
            {
                return;
            }
            GameObject ghost = _placementGhost(__instance);
            if (!ghost || !ghost.activeSelf)
            {
                return;
            }
            Piece piece = GetTargetPiece(ghost);
            if (ReferenceEquals(piece, null))
            {
                return;
            }

            Heightmap.Biome allowed = !ReferenceEquals(__state.Piece, null)
                ? __state.AppliedBiome
                : piece.m_onlyInBiome | Settings.AllowedBiomes;
            // FindBiome gives the biome at the ghost's position; a zero AND means that biome is
            // not allowed, and the wrong-biome status stays.
            if ((Heightmap.FindBiome(ghost.transform.position) & allowed) == 0)
            {
                return;
            }

            // Both the status field and the ghost's valid state are set, so they agree with each
            // other.
            _placementStatus(__instance) = Player.PlacementStatus.Valid;
            _setPlacementGhostValid(__instance, true);
        }

        // Finalizer : restaure m_onlyInBiome même si la méthode d'origine lève une exception.
        [HarmonyPriority(Priority.First)]
        private static void Finalizer(State __state)
        {
            Piece piece = __state.Piece;
            // The mask is restored only if it still holds the value Prefix wrote, so a change made
            // by other code during the call is kept.
            if (!ReferenceEquals(piece, null) && piece.m_onlyInBiome == __state.AppliedBiome)
            {
                piece.m_onlyInBiome = __state.OriginalBiome;
            }
        }
    }
}

/*
 * Holds the mod's display text as a two-level lookup. The outer key is a language name, the inner
 * key is a token, and the value is the text shown. English and Spanish define the same sixteen
 * tokens, so neither table lacks a token the other has.
 */
using System.Collections.Generic;

namespace ScrollOfEscape
{
    /// <summary>
    /// Has no methods, and its single table is built once by the static field initializer.
    /// </summary>
    internal static class Translations
    {
        /// <summary>
        /// Only the field reference is readonly, so callers can still add or change entries in
        /// either dictionary. Prefixes group the tokens: item_ names and describes the item, se_
        /// names the two status effects and their tooltips, and msg_ marks messages. The cooldown
        /// message stops before any time value. The two start messages differ only in their closing
        /// instruction: jump to cancel, or stand still.
        /// </summary>
        internal static readonly Dictionary<string, Dictionary<string, string>> All = new Dictionary<string, Dictionary<string, string>>
        {
            ["English"] = new Dictionary<string, string>
            {
                ["item_scrollofescape"] = "Scroll of Escape",
                ["item_scrollofescape_desc"] = "Read it to return to your bed. Ore and anything else a portal refuses must stay behind.",
                ["se_scrollofescape_recall"] = "Recalling",
                ["se_scrollofescape_recall_tooltip"] = "Returning to your bed. Read the scroll again to cancel.",
                ["se_scrollofescape_cooldown"] = "Recall weariness",
                ["se_scrollofescape_cooldown_tooltip"] = "You cannot read another Scroll of Escape yet.",
                ["msg_scrollofescape_start_locked"] = "The scroll begins to glow. Jump to cancel",
                ["msg_scrollofescape_start_move"] = "The scroll begins to glow. Stand still",
                ["msg_scrollofescape_interrupted"] = "Recall interrupted",
                ["msg_scrollofescape_cancelled"] = "Recall cancelled",
                ["msg_scrollofescape_cooldown"] = "You can read another scroll in",
                ["msg_scrollofescape_nobed"] = "You have no bed to return to",
                ["msg_scrollofescape_bedgone"] = "Your bed is gone",
                ["msg_scrollofescape_inventory"] = "The scroll must be in your inventory",
                ["msg_scrollofescape_dungeon"] = "The scroll's magic cannot reach you here",
                ["msg_scrollofescape_busy"] = "You cannot read the scroll right now"
            },
            ["Spanish"] = new Dictionary<string, string>
            {
                ["item_scrollofescape"] = "Pergamino de escape",
                ["item_scrollofescape_desc"] = "Léelo para volver a tu cama. El mineral y todo lo que un portal no deja pasar debe quedarse atrás.",
                ["se_scrollofescape_recall"] = "Regresando",
                ["se_scrollofescape_recall_tooltip"] = "Volviendo a tu cama. Lee el pergamino otra vez para cancelar.",
                ["se_scrollofescape_cooldown"] = "Fatiga del regreso",
                ["se_scrollofescape_cooldown_tooltip"] = "Todavía no puedes leer otro Pergamino de escape.",
                ["msg_scrollofescape_start_locked"] = "El pergamino empieza a brillar. Salta para cancelar",
                ["msg_scrollofescape_start_move"] = "El pergamino empieza a brillar. No te muevas",
                ["msg_scrollofescape_interrupted"] = "Regreso interrumpido",
                ["msg_scrollofescape_cancelled"] = "Regreso cancelado",
                ["msg_scrollofescape_cooldown"] = "Podrás leer otro pergamino en",
                ["msg_scrollofescape_nobed"] = "No tienes una cama a la que volver",
                ["msg_scrollofescape_bedgone"] = "Tu cama ha desaparecido",
                ["msg_scrollofescape_inventory"] = "El pergamino debe estar en tu inventario",
                ["msg_scrollofescape_dungeon"] = "La magia del pergamino no puede alcanzarte aquí",
                ["msg_scrollofescape_busy"] = "Ahora no puedes leer el pergamino"
            }
        };
    }
}

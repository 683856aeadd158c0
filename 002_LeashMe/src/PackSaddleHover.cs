/*
 * Takes over hover and interaction for a tamed creature that has a pack saddle fitted. For the
 * local owner it shows the cargo text, turns Use into opening the cargo, and turns alt-Use into
 * removing the saddle, which is allowed only while the cargo is empty. For anyone else, hover and
 * interact calls fall through to the Tameable. Init must run before any call, since every member
 * reads m_packSaddle.
 */
using UnityEngine;

namespace LeashMe;

internal class PackSaddleHover : MonoBehaviour, Hoverable, Interactable
{
    private PackSaddle m_packSaddle;

    public void Init(PackSaddle packSaddle) => m_packSaddle = packSaddle;

    private Tameable Tameable => m_packSaddle.Tameable;

    public string GetHoverText()
    {
        if (!m_packSaddle.IsLocalOwner)
            return Tameable.GetHoverText();

        string text = m_packSaddle.GetCargoHoverText();
        if (m_packSaddle.IsCargoEmpty)
        {
            text += Localization.instance.Localize(
                ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                    ? "\n[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] $hud_saddle_remove"
                    : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_saddle_remove");
        }

        return text;
    }

    public string GetHoverName() =>
        m_packSaddle.IsLocalOwner ? Localization.instance.Localize("$leashme_packsaddle") : Tameable.GetHoverName();

    public float GetHoverOffset() => Tameable.m_saddle ? Tameable.m_saddle.GetHoverOffset() : 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!m_packSaddle.IsLocalOwner)
            return Tameable.Interact(user, hold, alt);

        // A held key does nothing, so only a fresh press opens cargo or removes the saddle.
        if (hold)
            return false;
        if (!alt)
            return m_packSaddle.OpenCargo(user);

        if (!m_packSaddle.IsCargoEmpty)
            return false;

        m_packSaddle.RequestRemove(user);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Blocks fitting a second saddle, pack or vanilla, onto an animal that already wears this
        // one.
        if (PackSaddleItem.IsPackSaddle(item) || PackSaddle.IsVanillaSaddle(Tameable, item))
        {
            user.Message(MessageHud.MessageType.Center, Tameable.GetHoverName() + " $hud_saddle_already");
            return true;
        }

        return Tameable.UseItem(user, item);
    }
}

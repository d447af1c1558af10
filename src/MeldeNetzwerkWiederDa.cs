/*
 * Declares two delegates: a network-status flag callback and a text callback.
 */
namespace CalreVo
{
    public delegate void MeldeNetzwerkWiederDa(bool zustand);
    public delegate void ZwischenAblageInformiererText(string text);
}

/*
 * Order action states for delete, insert and modify. Values follow declaration position, so
 * inserting members renumbers later ones.
 */
using System.ComponentModel.DataAnnotations;

namespace Lanrafen.Model.Core
{
    public enum ActionState
    {
        DEL_FAIL,
        DEL_PEND,
        DEL_CONF,
        DEL_PUSH,
        INS_FAIL,
        INS_PEND,
        INS_CONF,
        INS_STOP,
        MOD_FAIL,
        MOD_PEND,
        MOD_PUSH,
        INS_WAIT,
        MOD_WAIT,
        DEL_WAIT,
        MOD_CONF,
    }
}

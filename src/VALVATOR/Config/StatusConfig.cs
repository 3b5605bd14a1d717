/*
 * Serializable lists of the option strings offered by the status and special-procedure dropdown
 * menus.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.Config
{
    [Serializable]
    public class StatusConfig
    {
        public List<string> statusDropdownMenuOptions = new();
        public List<string> specialProcedureDropdownMenuOptions = new();
    }
}

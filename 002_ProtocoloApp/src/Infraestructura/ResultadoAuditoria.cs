/*
 * Stores one audit: when it happened, which machine ran it, its items and the pass flag. Mes
 * formats Fecha as year and month.
 */
using System;
using System.Collections.Generic;

namespace Protocolo.App.Infraestructura
{
    public sealed class ResultadoAuditoria
    {
        public DateTime Fecha { get; set; } = DateTime.Now;
        public string Mes => Fecha.ToString("yyyy-MM");
        public string Equipo { get; set; } = Environment.MachineName;
        public List<ItemAuditoria> Items { get; set; } = new();
        public bool CumpleRequisitos { get; set; }
    }
}

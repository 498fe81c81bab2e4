/*
 * Static lookup tables and naming helpers for enemy and object placements. Enemies and Objects are
 * preset lists, each entry bundling a Portuguese label, a group, raw type and parameter bytes and
 * a description. DoorRewardModes and EnemyPoses pair a raw byte with a label. GetEnemyName and
 * GetObjectName go the other way: they turn raw type and parameter bytes back into short names,
 * falling back to a hex label for unknown types. The lists are built once, as static fields.
 */
using System.Collections.Generic;

namespace RTEditor.Core;

public static class RtCatalog
{
    /// <summary>
    /// Entries are grouped by their second string. The third argument (0x04, 0x08, 0x0C and so on)
    /// is the same type byte GetEnemyName switches on, and the HP number repeats the count shown in
    /// the label.
    /// </summary>
    public static readonly IReadOnlyList<EnemyCatalogEntry> Enemies = new[]
    {
        new EnemyCatalogEntry("Masker Rosa (1 HP)", "Maskers (1 HP)", 0x04, 0x06, 0x00, 0x15, 1, "Soldado padrão da Geldra (capuz rosa, camisa verde). Patrulha e atira."),
        new EnemyCatalogEntry("Masker Laranja (1 HP)", "Maskers (1 HP)", 0x04, 0x06, 0x05, 0x1B, 1, "Soldado atirador (capuz laranja, roupa vermelha). Mais agressivo nos disparos."),
        new EnemyCatalogEntry("Masker Branco/Verde (1 HP)", "Maskers (1 HP)", 0x04, 0x06, 0x0A, 0x02, 1, "Soldado ágil (capuz branco, roupa verde)."),
        new EnemyCatalogEntry("Masker Cinza Granadeiro (1 HP)", "Maskers (1 HP)", 0x04, 0x06, 0x43, 0x40, 1, "Soldado tático (capuz cinza, roupa branca). Pode arremessar granadas / emboscar."),
        new EnemyCatalogEntry("Masker Amarelo (2 HP)", "Maskers (2 HP)", 0x08, 0x06, 0x00, 0x15, 2, "Soldado reforçado de 2 tiros (capuz amarelo, roupa azul/vermelha)."),
        new EnemyCatalogEntry("Masker Azul/Rosa (2 HP)", "Maskers (2 HP)", 0x08, 0x06, 0x05, 0x40, 2, "Soldado de elite de 2 tiros (capuz azul, roupa rosa)."),
        new EnemyCatalogEntry("Masker Marrom Escuro (2 HP)", "Maskers (2 HP)", 0x08, 0x06, 0x0E, 0xA0, 2, "Soldado veterano de 2 tiros (capuz marrom, roupa escura)."),
        new EnemyCatalogEntry("Masker Verde Tático (2 HP)", "Maskers (2 HP)", 0x08, 0x06, 0x43, 0x70, 2, "Soldado pesado de 2 tiros (capuz verde, roupa marrom)."),
        new EnemyCatalogEntry("Ninja Azul (1 HP)", "Ninjas", 0x0C, 0x06, 0x00, 0x30, 1, "Assassino Ninja azul (1 HP). Rápido e acrobático."),
        new EnemyCatalogEntry("Ninja Emboscada (1 HP)", "Ninjas", 0x0C, 0x8E, 0x00, 0x78, 1, "Ninja que surge em fumaça/emboscada quando o jogador se aproxima."),
        new EnemyCatalogEntry("Ninja Roxo/Amarelo (2 HP)", "Ninjas", 0x0C, 0x8E, 0x05, 0x19, 2, "Ninja de 2 HP com ataque de emboscada."),
        new EnemyCatalogEntry("Ninja Sombra (3 HP)", "Ninjas", 0x0C, 0x8E, 0x8E, 0x18, 3, "Ninja avançado de 3 HP (Níveis 9-10)."),
        new EnemyCatalogEntry("Ninja Mestre Branco (4 HP)", "Ninjas", 0x0C, 0x8E, 0xC3, 0x18, 4, "Ninja mestre de 4 HP! Extremamente resistente."),
        new EnemyCatalogEntry("Gelzo — Homem-Fera", "Criaturas", 0x20, 0x06, 0x00, 0x40, 1, "Mutante ágil que salta e ataca em grupo (comum nos Níveis 3, 4, 6-10)."),
        new EnemyCatalogEntry("Morcego Gigante (Shrieker)", "Criaturas", 0x24, 0x02, 0x00, 0x40, 1, "Morcego mutante que pousa no teto/nichos e dá rasantes."),
        new EnemyCatalogEntry("Homem de Fogo (Lava Man)", "Criaturas", 0x28, 0x06, 0x00, 0x40, 1, "Criatura flamejante das cavernas de magma (Níveis 4, 8, 9)."),
        new EnemyCatalogEntry("Pantera Negra", "Criaturas", 0x2C, 0x06, 0x20, 0x20, 1, "Pantera veloz que corre e salta contra Albatross."),
        new EnemyCatalogEntry("Maboo (Chefe Final - 25 HP)", "Chefes", 0x10, 0x02, 0xFF, 0x00, 25, "Líder supremo da Geldra! Possui 25 pontos de vida (Nível 10).")
    };

    /// <summary>
    /// Only the low two bits of param2 matter for Maskers and Ninjas, so param2 0x05 and 0x01 give
    /// the same name. The fifth argument of the Masker entries in Enemies (0x00, 0x05, 0x0A, 0x43)
    /// has low bits 0, 1, 2 and 3, in the same order as the names here. These names are shorter
    /// than the catalog labels and not all equal to them, so a string lookup against Enemies will
    /// not always match.
    /// </summary>
    public static string GetEnemyName(byte type, byte param2)
    {
        // For type 0x0C the level is (param2 & 3) + 1: 0xC3 gives 3 + 1 = "Ninja v4 (4 HP)", 0x8E
        // gives v3 and 0x05 gives v2, matching the 4, 3 and 2 HP ninjas in Enemies. Unknown types
        // get a hex label, so 0x2A gives "Inimigo 0x2A".
        return type switch
        {
            0x04 => (param2 & 3) switch { 0 => "Masker Rosa (1 HP)", 1 => "Masker Laranja (1 HP)", 2 => "Masker Branco/Verde (1 HP)", _ => "Masker Cinza (1 HP)" },
            0x08 => (param2 & 3) switch { 0 => "Masker Amarelo (2 HP)", 1 => "Masker Azul/Rosa (2 HP)", 2 => "Masker Marrom (2 HP)", _ => "Masker Verde (2 HP)" },
            0x0C => $"Ninja v{((param2 & 3) + 1)} ({(param2 & 3) + 1} HP)",
            0x10 => "Maboo (Chefe 25 HP)",
            0x20 => "Gelzo (Mutante)",
            0x24 => "Morcego (Shrieker)",
            0x28 => "Homem de Fogo",
            0x2C => "Pantera Negra",
            _ => $"Inimigo 0x{type:X2}"
        };
    }

    /// <summary>
    /// The six kit entries pass true plus a plate type, 0x49 for BULLET and 0x4A for ARMS. Under
    /// the 0x38 mask in GetObjectName, their subtypes 0x18, 0x14 and 0x10 decode to BULLET and
    /// 0x38, 0x34 and 0x30 decode to ARMS. The plain entries pass false and 0x00.
    /// </summary>
    public static readonly IReadOnlyList<ObjectCatalogEntry> Objects = new[]
    {
        new ObjectCatalogEntry("Kit Porta BULLET (Madeira + Placa)", "Presets Rápidos", 0x40, 0x18, 128, true, 0x49, "Coloca automaticamente a Porta configurada com Munição + Placa [BULLET ->] alinhadas ao piso!"),
        new ObjectCatalogEntry("Kit Porta ARMS (Madeira + Placa)", "Presets Rápidos", 0x40, 0x38, 128, true, 0x4A, "Coloca automaticamente a Porta configurada com Metralhadora + Placa [ARMS ->] alinhadas ao piso!"),
        new ObjectCatalogEntry("Kit Porta BULLET (Metal + Placa)", "Presets Rápidos", 0x41, 0x14, 128, true, 0x49, "Porta metálica prateada com Munição + Placa [BULLET ->] alinhadas ao piso."),
        new ObjectCatalogEntry("Kit Porta ARMS (Metal + Placa)", "Presets Rápidos", 0x41, 0x34, 128, true, 0x4A, "Porta metálica prateada com Metralhadora + Placa [ARMS ->] alinhadas ao piso."),
        new ObjectCatalogEntry("Kit Porta BULLET (Caverna + Placa)", "Presets Rápidos", 0x42, 0x10, 128, true, 0x49, "Porta escura de caverna com Munição + Placa [BULLET ->] alinhadas ao piso."),
        new ObjectCatalogEntry("Kit Porta ARMS (Caverna + Placa)", "Presets Rápidos", 0x42, 0x30, 128, true, 0x4A, "Porta escura de caverna com Metralhadora + Placa [ARMS ->] alinhadas ao piso."),
        new ObjectCatalogEntry("Porta de Madeira (Níveis 1, 6)", "Portas", 0x40, 0x00, 128, false, 0x00, "Porta de madeira da base. Pode gerar inimigos ou conter munição/armas conforme o Subtipo."),
        new ObjectCatalogEntry("Porta Metálica (Níveis 2,5,7,9,10)", "Portas", 0x41, 0x00, 128, false, 0x00, "Porta metálica prateada de laboratório/fortaleza."),
        new ObjectCatalogEntry("Porta de Caverna (Níveis 3, 4, 8)", "Portas", 0x42, 0x00, 128, false, 0x00, "Porta escura de ferro/pedra para fases de caverna e ponte."),
        new ObjectCatalogEntry("Porta de Fundo / Spawner (0x43)", "Portas", 0x43, 0x00, 128, false, 0x00, "Passagem de parede por onde inimigos saem continuamente."),
        new ObjectCatalogEntry("Placa [BULLET ->] (0x49)", "Itens & Placas", 0x49, 0x00, 128, false, 0x00, "Placa indicadora de porta de munição normal."),
        new ObjectCatalogEntry("Placa [ARMS ->] (0x4A)", "Itens & Placas", 0x4A, 0x00, 128, false, 0x00, "Placa indicadora de porta de metralhadora."),
        new ObjectCatalogEntry("Ventilador de Teto (0x48)", "Cenário & Armadilhas", 0x48, 0x00, 128, false, 0x00, "Ventilador giratório animado de teto (usado nos Níveis 1 e 6)."),
        new ObjectCatalogEntry("Torreta de Laser A (0x4C)", "Cenário & Armadilhas", 0x4C, 0x06, 128, false, 0x00, "Emissor de teto que dispara feixes de laser para baixo (Subtipo controla cadência)."),
        new ObjectCatalogEntry("Torreta de Laser B (0x4D)", "Cenário & Armadilhas", 0x4D, 0x02, 128, false, 0x00, "Emissor de teto secundário que dispara projéteis energéticos (Nível 9)."),
        new ObjectCatalogEntry("Leila Capturada (0x50)", "Especial", 0x50, 0x00, 128, false, 0x00, "Agente Leila acorrentada na sala do chefe final (Nível 10)."),
    };

    /// <summary>
    /// Door types 0x40 to 0x42 get a base name plus a reward suffix taken from sub; every other
    /// type goes through the second switch.
    /// </summary>
    public static string GetObjectName(byte type, byte sub)
    {
        if (type is >= 0x40 and <= 0x42)
        {
            // Only 0x42 can reach the default arm, because the range check above admits just three
            // types.
            var baseName = type switch { 0x40 => "Porta Madeira", 0x41 => "Porta Metal", _ => "Porta Caverna" };
            // Only bits 3 to 5 of sub count, so lower bits are ignored: 0x14 masks to 0x10 and
            // gives " [BULLET]", while 0x3C masks to 0x38 and gives " [ARMS]". The values 0x00 and
            // 0x08 give no suffix.
            var mode = (sub & 0x38) switch { 0x10 or 0x18 => " [BULLET]", 0x30 or 0x38 => " [ARMS]", 0x20 => " [BÔNUS]", _ => "" };
            return baseName + mode;
        }
        // 0x43 lands here because the range check stops at 0x42. Unknown types give a label such
        // as "Objeto 0x4B".
        return type switch
        {
            0x43 => "Porta Spawner (0x43)",
            0x48 => "Ventilador de Teto",
            0x49 => "Placa [BULLET ->]",
            0x4A => "Placa [ARMS ->]",
            0x4C => "Torreta Laser A",
            0x4D => "Torreta Laser B",
            0x50 => "Leila (Refém)",
            _ => $"Objeto 0x{type:X2}"
        };
    }

    /// <summary>
    /// Every value lies inside the 0x38 mask used by GetObjectName, so each one maps to a suffix
    /// there: 0x18 and 0x10 to BULLET, 0x38 and 0x30 to ARMS, 0x20 to BÔNUS, and 0x00 and 0x08 to
    /// no suffix.
    /// </summary>
    public static readonly IReadOnlyList<(byte Byte, string Label)> DoorRewardModes = new[]
    {
        ((byte)0x00, "0x00 — Porta Normal / Inimigos"),
        ((byte)0x18, "0x18 — Munição BULLET (Padrão Base)"),
        ((byte)0x10, "0x10 — Munição BULLET (Variante B)"),
        ((byte)0x38, "0x38 — Metralhadora ARMS (Padrão Base)"),
        ((byte)0x30, "0x30 — Metralhadora ARMS (Variante B)"),
        ((byte)0x20, "0x20 — Bônus Secreto / Tempo Extra"),
        ((byte)0x08, "0x08 — Especial A")
    };

    /// <summary>
    /// Pose bytes are kept in list order, not byte order. The values 0x06, 0x02 and 0x8E also
    /// appear as the fourth argument of entries in Enemies.
    /// </summary>
    public static readonly IReadOnlyList<(byte Byte, string Label)> EnemyPoses = new[]
    {
        ((byte)0x06, "0x06 — Patrulha / Andando (Esquerda)"),
        ((byte)0x04, "0x04 — Patrulha / Andando (Direita)"),
        ((byte)0x02, "0x02 — Parado / Alerta (Esquerda)"),
        ((byte)0x00, "0x00 — Parado / Alerta (Direita)"),
        ((byte)0x05, "0x05 — Agachado / Tocaia"),
        ((byte)0x01, "0x01 — Escondido / Salto"),
        ((byte)0x3E, "0x3E — Saindo de Porta / Fundo"),
        ((byte)0x8D, "0x8D — Emboscada Ninja A"),
        ((byte)0x8E, "0x8E — Emboscada Ninja B")
    };
}

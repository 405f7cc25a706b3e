using System.Text.Json.Nodes;

namespace SesliAsistan.Protocol.Araclar;

/// <summary>Modelin gördüğü araç tarifi: ad, açıklama ve argüman şeması.</summary>
public sealed record AracTanimi(string Ad, string Aciklama, JsonObject Sema);

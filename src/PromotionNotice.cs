/*
 * The standard notice that ends every campaign message, with the recipient's personal link for
 * leaving or rejoining the company's campaigns on that channel.
 */
namespace RenteVel;

public static class PromotionNotice
{
    public static string Text(string link) =>
        "Bilgilendirme: Bu mesaj tanıtım amacıyla gönderilmiştir. Bu kanaldan tanıtım almak istemiyorsanız kişisel bağlantınızdan aboneliğinizi iptal edebilirsiniz: " + link;
}

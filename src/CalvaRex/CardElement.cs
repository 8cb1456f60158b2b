/*
 * Holds six string properties for a card's icon, header, subheader, ID, number title and status,
 * all left null by the empty constructor.
 */
using System;

namespace CalvaRex
{
    public class CardElement
    {
        public String cardIconElement { get; set; }
        public String cardHeaderElement { get; set; }
        public String cardSubheaderElement { get; set; }
        public String cardID { get; set; }
        public String cardNumberTitle { get; set; }
        public String cardStatus { get; set; }

        public CardElement() { }
    }
    
}

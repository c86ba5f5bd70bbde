using UnityEngine;
using System;

namespace ELDAREN
{
/// <summary>
/// Each field becomes one form field on the POST: name is the key and value is the text.
/// </summary>
[Serializable]
public class Parameter
{
    public string name;
    public string value;
}
    //each of the class below is a model for Json received

[Serializable]
public class JsonTranslations
{
    /// <summary>
    /// The same type goes both ways. It is sent as {"translations":[...]} and read back from the
    /// server's answer.
    /// </summary>
    public string[] translations;
}
        
[Serializable]
public class JsonAnswer
{
    public string message;
    public bool success;
}
    
//question v0

[Serializable]
public class JsonTitle
{
    public string label;
    public string[] images;
}
[Serializable]
public class JsonQuizz
{
    public JsonTitle title;
}
//end of question v0


[Serializable]
public class JsonColor
{
    public int r;
    public int g;
    public int b;
    /// <summary>
    /// The RGB channels are ints, but alpha is a float, so the server is expected to send a
    /// different range for alpha than for the others.
    /// </summary>
    public float a;


}

[Serializable]
public class JsonCompany
{
    public string name;
    public string logo;
    public JsonColor color;
}

[Serializable]
public class JsonGoody
{
    public string description;
    public string[] images;
    /// <summary>
    /// This name must stay as it is, because it is matched against the JSON key.
    /// </summary>
    public int pourcent_reussite;
}

//login v0

[Serializable]
public class JsonLoginAnswer
{
    /**
     * The token from server to be returned for further getting questions
     */
    //token;already_flashed;quizz;company;goody
    public string token;
    public bool already_flashed;
    public JsonQuizz quizz;
    public JsonCompany company;
    public JsonGoody goody;
}


//answerschecked v0
[Serializable]
public class JsonAnswerChecked
{
    /*
        "question_id": 3,
        "datetime_displayed": "2018-01-23 16:05:02",
        "datetime_answered": "2018-01-23 16:05:10",
        "answers_id": [15]
     */ 
    public int question_id;
    /// <summary>
    /// These times are plain strings in the "yyyy-MM-dd HH:mm:ss" shape shown above. They are never
    /// parsed into dates here.
    /// </summary>
    public string datetime_displayed;
    public string datetime_answered;
    /// <summary>
    /// This is an array because one question may have several chosen answers, as in [27, 28].
    /// </summary>
    public int[] answers_id;
    
}





[Serializable]
public class JsonAnswersChecked
{
    /*
    
    {
	"answers_checked": [
		{
			"question_id": 3,
			"datetime_displayed": "2018-01-23 16:05:02",
			"datetime_answered": "2018-01-23 16:05:10",
			"answers_id": [15]
		},
		{
			"question_id": 6,
			"datetime_displayed": "2018-01-23 16:05:20",
			"datetime_answered": "2018-01-23 16:05:27",
			"answers_id": [21]
		},
		{
			"question_id": 7,
			"datetime_displayed": "2018-01-23 16:05:35",
			"datetime_answered": "2018-01-23 16:05:39",
			"answers_id": [27, 28]
		}
	]
    } 
    
 */ 

    public JsonAnswerChecked[] answers_checked;

}

/**
 * v0: questions are sent with the login answer
 */

//questions : as some parts are repeted we create objects


//recommendation - question : available_answers
[Serializable]
public class JsonAvailableAnswers
{
    public int answer_id;
    public string label;
    public string[] images;
    /* reco: question v1
      "available_answers": [
        { "answer_id": 13, "label": "Zidane" },
        { "answer_id": 14, "label": "Platini" },
        { "answer_id": 15, "label": "Kaamelott" },
        { "answer_id": 16, "label": "Porcherie" },
        { "answer_id": 17, "label": "Fallait pas mettre le son dans les cloches" }
       ]
    */
}


[Serializable]
public class JsonQuestion
{
    public int question_id;
    public string title;
    public string theme;
    /// <summary>
    /// An empty images array is allowed.
    /// </summary>
    public string[] images;
    public JsonAvailableAnswers[] available_answers;
    /**
     * 
     * 
     *  "question_id": 1,
      "title": "Qui craque le plus aux WorldCup?",
      "theme": "Football",
      "images": [
        ],
      "available_answers": [
        { "answer_id": 13, "label": "Zidane" },
        { "answer_id": 14, "label": "Platini" },
        { "answer_id": 15, "label": "Kaamelott" },
        { "answer_id": 16, "label": "Porcherie" },
        { "answer_id": 17, "label": "Fallait pas mettre le son dans les cloches" }
       ]
     */
}


[Serializable]
public class JsonQuestions
{
    public JsonQuestion[] questions;
}
}
